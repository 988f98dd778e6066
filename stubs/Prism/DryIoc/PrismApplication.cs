// Stand-in for Prism.DryIoc.PrismApplication (Prism.DryIoc / Prism.Wpf): runs the whole start-up
// synchronously in OnStartup with the stand-in container.
using System.Windows;
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism.DryIoc
{
    public abstract class PrismApplication : Application
    {
        private PrismContainer _container;

        public IContainerProvider Container => _container;

        /// <summary>
        /// Order: container, Prism services, RegisterTypes, ConfigureModuleCatalog, CreateShell
        /// (view model wired by convention if the shell has none), region manager attached to the
        /// shell, InitializeShell, then the modules in dependency order.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _container = new PrismContainer();
            ContainerLocator.Container = _container;
            var moduleCatalog = new ModuleCatalog();
            _container.RegisterInstance<IModuleCatalog>(moduleCatalog);
            // Created here, on the UI thread, so that it captures the UI SynchronizationContext.
            _container.RegisterInstance<IEventAggregator>(new EventAggregator());
            _container.RegisterSingleton<IRegionManager, DefaultRegionManager>();
            _container.RegisterSingleton<IDialogService, DialogService>();

            RegisterTypes(_container);
            ConfigureModuleCatalog(moduleCatalog);

            Window shell = CreateShell();
            if (shell != null)
            {
                MvvmHelpers.AutowireViewModel(shell, _container);
                RegionManager.SetRegionManager(shell, _container.Resolve<IRegionManager>());
                MainWindow ??= shell;
                InitializeShell(shell);
            }

            new ModuleManager(moduleCatalog, _container).Run();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        protected abstract Window CreateShell();

        protected virtual void InitializeShell(Window shell)
        {
            MainWindow = shell;
            shell.Show();
        }
    }
}
