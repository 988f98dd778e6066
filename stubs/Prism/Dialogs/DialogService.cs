// Stand-in for the WPF part of Prism.Services.Dialogs (Prism.Wpf): IDialogWindow, the dialog
// service that hosts a registered dialog view in the registered dialog window, and
// RegisterDialogWindow.
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Prism.Common;
using Prism.Ioc;

namespace Prism.Services.Dialogs
{
    public interface IDialogWindow
    {
        object Content { get; set; }

        object DataContext { get; set; }

        Window Owner { get; set; }

        IDialogResult Result { get; set; }

        Style Style { get; set; }

        event RoutedEventHandler Loaded;

        event EventHandler Closed;

        event CancelEventHandler Closing;

        void Close();

        void Show();

        bool? ShowDialog();
    }

    internal class DialogService : IDialogService
    {
        private readonly IContainerProvider _container;

        public DialogService(IContainerProvider container)
        {
            _container = container;
        }

        /// <summary>
        /// Resolves the view registered under the name and the IDialogWindow, wires the view's
        /// IDialogAware view model (registered by RegisterDialog or by naming convention), opens it
        /// with the parameters, shows it modally and hands the window's result (None when closed without one) to the callback.
        /// </summary>
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var window = _container.Resolve<IDialogWindow>();
            object content = _container.Resolve(typeof(object), name);
            MvvmHelpers.AutowireViewModel(content, _container);
            if (MvvmHelpers.GetDataContext(content) is not IDialogAware viewModel)
            {
                throw new InvalidOperationException($"The view model of dialog '{name}' must implement IDialogAware.");
            }

            viewModel.OnDialogOpened(parameters ?? new DialogParameters());
            window.Content = content;
            window.DataContext = viewModel;
            if (window is Window wpfWindow)
            {
                wpfWindow.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)));
                wpfWindow.SizeToContent = SizeToContent.WidthAndHeight;
                wpfWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            Window owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
            if (owner != null && !ReferenceEquals(owner, window) && owner.IsLoaded)
            {
                window.Owner = owner;
            }

            Action<IDialogResult> requestClose = result =>
            {
                window.Result = result;
                window.Close();
            };
            CancelEventHandler closing = (_, e) => e.Cancel = !viewModel.CanCloseDialog();
            viewModel.RequestClose += requestClose;
            window.Closing += closing;
            window.Closed += (_, _) =>
            {
                viewModel.RequestClose -= requestClose;
                window.Closing -= closing;
                viewModel.OnDialogClosed();
                callback?.Invoke(window.Result ?? new DialogResult());
                window.DataContext = null;
                window.Content = null;
            };

            window.ShowDialog();
        }
    }
}

namespace Prism.Ioc
{
    using Prism.Services.Dialogs;

    public static class DialogWindowRegistryExtensions
    {
        public static IContainerRegistry RegisterDialogWindow<TWindow>(this IContainerRegistry registry) where TWindow : IDialogWindow =>
            registry.Register(typeof(IDialogWindow), typeof(TWindow));
    }
}
