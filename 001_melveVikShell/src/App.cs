/*
 * Starts the desktop shell. The constructor fixes the culture, reads AppSettings.json, and builds
 * the data folder, database connection, logger and the task and service managers, all before Prism
 * creates its container. Prism then registers the modules, creates the shell, applies the saved
 * theme and shows the window. OnStartup then runs the on-start tasks and starts the services.
 * Window closing is intercepted: the user confirms, exit tasks run, services stop, and the
 * database is committed and disposed before shutdown.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using melveVik.CtraderAccountsModule;
using melveVik.MirroringModule;
using melveVik.Services.Data.Core;
using melveVik.Services.Data.LiteDb;
using melveVik.Services.Logging.Core;
using melveVik.Services.Logging.NLog;
using melveVik.Services.Notification.Core;
using melveVik.Services.Notification.Telegram;
using melveVik.SharedModule;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Helpers;
using melveVik.SharedModule.Models;
using melveVik.SharedModule.ObservableCollections;
using melveVik.Shell.Events;
using melveVik.Shell.Models;
using melveVik.Shell.Views;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using Microsoft.Extensions.Configuration;
using NetUtility;
using OpenAPI.Models;
using OpenAPI.Net;
using Prism.Commands;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using ControlzEx.Theming;
using ScheduledTasks;
using Services;

namespace melveVik.Shell
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// These fields are set in the constructor, so they exist before Prism's registration and
        /// module setup runs and are shared by startup, registration and shutdown.
        /// </summary>
        private readonly AppData _appData;
        private readonly AppInfoModel _appInfo;
        private readonly ILogger _logger;
        private readonly ScheduledTaskManager _scheduledTaskManager;
        private readonly ServiceManager _serviceManager;

        /// <summary>
        /// Committed and disposed only in Window_Closing, after tasks and services have stopped.
        /// </summary>
        private readonly IDataConnection _dataConnection;

        public App()
        {
            // Invariant culture keeps number and date text the same whatever the OS locale, for
            // example 1.5 with a dot.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            // The defaults also cover threads created later, including pool threads that resume
            // after awaits.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

            // AppSettings.json must exist, because AddJsonFile is not marked optional. It must
            // also have an appInfo section, or Get returns null and the next line fails.
            IConfigurationRoot configuration = new ConfigurationBuilder()
                .AddJsonFile("AppSettings.json")
                .Build();

            _appInfo = configuration.GetSection("appInfo").Get<AppInfoModel>();
            _appData = new AppData(_appInfo.DevelopedBy, _appInfo.Name);
            // Upgrade=true lets LiteDB convert a data file in an older format when it opens it.
            _dataConnection =
                new LiteDbDataConnection("Filename=" + _appData.GetPath("data.db") + ";Upgrade=true");

            // Created here, before the container, so that AddModule can log registration failures
            // during ConfigureModuleCatalog.
            _logger = new NLogLogger(_appData.DirectoryPath, configuration);

            _serviceManager=new ServiceManager();
            _scheduledTaskManager = new ScheduledTaskManager();
        }



        /// <summary>
        /// base.OnStartup runs Prism's initialization, which sets up the container, modules and
        /// shell. Container can be used only after it returns.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _serviceManager.RegisterService(Container.Resolve<melveVik.Shell.Services.ExceptionHandlingService>());

            Container.Resolve<IEventAggregator>().GetEvent<ThemeChangedEvent>()
                        .Subscribe(ThemeChangedEvent_Handler);

            // On-start tasks finish before any service starts, and both run after the shell is
            // already shown.
            await _scheduledTaskManager.ExecuteTasks<IOnStartScheduledTask>();
            await _serviceManager.StartServices();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterInstance(_dataConnection);
            containerRegistry.RegisterInstance(_logger);
            containerRegistry.RegisterInstance(_appData);
            containerRegistry.RegisterInstance(_appInfo);
            containerRegistry.RegisterInstance(_serviceManager);
            containerRegistry.RegisterInstance(_scheduledTaskManager);
            containerRegistry.RegisterInstance(new ReportEmailModel
            {
                Address = melveVik.Shell.Properties.Settings.Default.ReportEmail,
                Host = melveVik.Shell.Properties.Settings.Default.ReportEmailHost,
                Port = melveVik.Shell.Properties.Settings.Default.ReportEmailHostPort,
                Password = melveVik.Shell.Properties.Settings.Default.ReportEmailPassword
            });
            // The launcher collections go first, because GetMenuItemsCollection resolves them.
            containerRegistry.RegisterInstance(GetHomeLauncherItemsCollection());
            containerRegistry.RegisterInstance(GetSettingsLauncherItemsCollection());
            containerRegistry.RegisterInstance(GetMenuItemsCollection());
            RegisterTelegramNotificationService(containerRegistry);
            var openApiService = new OpenAPI.OpenApiService();
            containerRegistry.RegisterInstance<OpenAPI.IOpenApiService>(openApiService);
            containerRegistry.RegisterInstance<OpenAPI.ITradingAccountsService>(new OpenAPI.TradingAccountsService(openApiService));
            containerRegistry.RegisterSingleton<CustomDialogCoordinator>();
            containerRegistry.RegisterDialogWindow<DialogWindow>();
            RegisterViews(containerRegistry);
        }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            AddModule<melveVik.SharedModule.Module>(moduleCatalog);
            AddModule<melveVik.CtraderAccountsModule.Module>(moduleCatalog);
            AddModule<melveVik.MirroringModule.Module>(moduleCatalog);
        }

        /// <summary>
        /// Keys each module by its assembly name, so a ModuleDependency attribute in another module
        /// must name that assembly. Dependencies come only from attributes declared directly on the
        /// type. WhenAvailable makes Prism initialize the module at startup rather than on demand.
        /// </summary>
        private void AddModule<TModule>(IModuleCatalog moduleCatalog)
            where TModule : IModule
        {
            Type moduleType = typeof(TModule);
            string moduleName = moduleType.Assembly.GetName().Name;

            if (string.IsNullOrEmpty(moduleName))
            {
                _logger.Error($"The module {moduleType.Assembly.FullName} registration failed, the module assembly name was null");
                return;
            }

            var dependsOnObjects = moduleType.GetCustomAttributes(typeof(ModuleDependencyAttribute), false);
            string[] dependsOn = dependsOnObjects.Select(iDependency => (iDependency as ModuleDependencyAttribute)?.ModuleName).ToArray();
            moduleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = moduleName,
                ModuleType = moduleType.AssemblyQualifiedName,
                InitializationMode = InitializationMode.WhenAvailable,
                DependsOn = new Collection<string>(dependsOn)
            });
        }

        protected override Window CreateShell()
        {
            return Container.Resolve<ShellView>();
        }

        /// <summary>
        /// The saved theme is applied before Show, so the window does not flash in another theme.
        /// An empty setting keeps the current theme.
        /// </summary>
        protected override void InitializeShell(Window window)
        {
            if (!string.IsNullOrEmpty(melveVik.Shell.Properties.Settings.Default.ThemeName))
            {
                ThemeManager.Current.ChangeTheme(this, melveVik.Shell.Properties.Settings.Default.ThemeName);
            }

            // Hooked before the window shows, so every attempt to close goes through the
            // confirmation.
            window.Closing+=Window_Closing;
            window.Show();
        }

        private void RegisterViews(IContainerRegistry containerRegistry)
        {
            RegisterViews(containerRegistry, typeof(App).Assembly);
            RegisterViews(containerRegistry, typeof(melveVik.SharedModule.Module).Assembly);
            RegisterViews(containerRegistry, typeof(melveVik.CtraderAccountsModule.Module).Assembly);
            RegisterViews(containerRegistry, typeof(melveVik.MirroringModule.Module).Assembly);
        }


        /// <summary>
        /// Matches views by convention: the namespace ends in Views and the type name ends in View,
        /// ignoring case. For example melveVik.Shell.Views.LogsView is registered as "LogsView". A
        /// LogsViewModel in a ViewModels namespace fails both tests.
        /// </summary>
        private void RegisterViews(IContainerRegistry containerRegistry, System.Reflection.Assembly assembly)
        {
            var types = from type in assembly.GetTypes()
                        where
                            !string.IsNullOrEmpty(type.Namespace) &&
                            type.Namespace.EndsWith("Views", StringComparison.OrdinalIgnoreCase) &&
                            type.Name.EndsWith("View", StringComparison.OrdinalIgnoreCase)
                        select type;

            foreach (var view in types)
            {
                containerRegistry.RegisterForNavigation(view, view.Name);
            }
        }

        /// <summary>
        /// One instance is registered both as itself and as INotificationService, so both lookups
        /// share its levels and client. When the saved file reads cleanly, its levels are applied,
        /// and the client starts only if a chat was saved. A file that throws an I/O, XML or
        /// deserialization error is deleted, so it cannot fail again on the next start.
        /// </summary>
        private void RegisterTelegramNotificationService(IContainerRegistry containerRegistry)
        {
            TelegramNotificationService notificationService = new TelegramNotificationService(_logger);
            containerRegistry.RegisterInstance(notificationService);
            containerRegistry.RegisterInstance<INotificationService>(notificationService);

            string savedConfigfilePath = _appData.GetPath(melveVik.Shell.Properties.Settings.Default.TelegramConfigFileName);
            TelegramNotificationConfiguration? savedConfig = null;
            if (File.Exists(savedConfigfilePath))
            {
                try
                {
                    savedConfig = SafeXmlSerializer.Deserialize<TelegramNotificationConfiguration>(savedConfigfilePath);
                    notificationService.Levels = savedConfig.NotificationLevels.ToArray();
                    if (savedConfig.Chat != null)
                    {
                        notificationService.InitializeClient(savedConfig.BotToken, savedConfig.Chat.Id);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Xml.XmlException)
                {
                    File.Delete(savedConfigfilePath);
                }

            }
            // Uses a fresh configuration when there was no file or deserialization threw, so a
            // configuration instance is always registered.
            savedConfig ??= new TelegramNotificationConfiguration();
            containerRegistry.RegisterInstance(savedConfig);
        }

        /// <summary>
        /// Writes settings only when the theme really changed. InitializeShell reads this value
        /// back on the next start.
        /// </summary>
        private void ThemeChangedEvent_Handler(ThemeModel model)
        {
            if(model.FullName!=melveVik.Shell.Properties.Settings.Default.ThemeName)
            {
                melveVik.Shell.Properties.Settings.Default.ThemeName = model.FullName;
                melveVik.Shell.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// e.Cancel must be set before the first await, because WPF reads it once the handler
        /// returns at that await. The real close happens later, through Shutdown.
        /// </summary>
        private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            CustomDialogCoordinator dialogCoordinator = Container.Resolve<CustomDialogCoordinator>();
            MessageDialogResult result = await dialogCoordinator.ShowMessageAsync("Confirm", "Are you sure you want to exit, all services will be stopped?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings() {AffirmativeButtonText="Yes",NegativeButtonText="No"});

            // Only a Negative answer keeps the window open. Otherwise the handler is detached so
            // that the close done by Shutdown does not prompt again.
            if (result == MessageDialogResult.Negative)
                return;

            ((Window)sender).Closing-=Window_Closing;

            ProgressDialogController dialogController = await dialogCoordinator.ShowProgressAsync(this, "Shutting down", "Please wait...");

            try
            {
                // Each stage is capped at one minute by racing it against a delay; on timeout the
                // stage keeps running and shutdown moves on. Exit tasks run before services stop,
                // and the database is committed only after both.
                await Task.WhenAny(_scheduledTaskManager.ExecuteTasks<IOnExitScheduledTask>(),
                    Task.Delay(TimeSpan.FromMinutes(1)));
                await Task.WhenAny(_serviceManager.StopServices(), Task.Delay(TimeSpan.FromMinutes(1)));
                _dataConnection.Commit();
                _dataConnection.Dispose();
            }
            finally
            {
                // Closed only while still open, including when a stage throws.
                if (dialogController.IsOpen)
                {
                    await dialogController.CloseAsync();
                }
            }

            Shutdown();
        }

        /// <summary>
        /// Home goes into the main items and Settings into the option items. Both navigate to
        /// LauncherView with their launcher collection and caption as parameters. Those collections
        /// are resolved from the container.
        /// </summary>
        private MenuItemsCollection GetMenuItemsCollection()
        {
            MenuItemsCollection menuItemsCollection = new MenuItemsCollection();
            // add category for Home page
            menuItemsCollection.MainItems.Add(new NavigationItemModel
            {
                Text = "Home",
                Icon = new PackIconOcticons {Kind = PackIconOcticonsKind.Home},
                NavigationDestination = "LauncherView",
                Parameters = new NavigationParameters
                {
                    {"Items", Container.Resolve<HomeLauncherItemsCollection>()},
                    {"MenuText", "Home"}
                }
            });

            // add category for Settings
            menuItemsCollection.OptionItems.Add(new NavigationItemModel
            {
                Text = "Settings",
                Icon = new PackIconOcticons {Kind = PackIconOcticonsKind.Tools},
                NavigationDestination = "LauncherView",
                Parameters = new NavigationParameters
                {
                    {"Items", Container.Resolve<SettingsLauncherItemsCollection>()},
                    {"MenuText", "Settings"}
                }
            });

            return menuItemsCollection;
        }

        private HomeLauncherItemsCollection GetHomeLauncherItemsCollection()
        {
            return new HomeLauncherItemsCollection();
        }

        /// <summary>
        /// Each destination must equal a view name registered by RegisterViews, so renaming a view
        /// means updating its string here.
        /// </summary>
        private SettingsLauncherItemsCollection GetSettingsLauncherItemsCollection()
        {
            return new SettingsLauncherItemsCollection
            {
                new NavigationItemModel
                {
                    Text = "Logs",
                    Icon = new PackIconMaterial { Kind = PackIconMaterialKind.MessageText, Height = 32, Width = 32 },
                    NavigationDestination = "LogsView",
                    Description = "Access application recorded log data"

                },
                new NavigationItemModel
                {
                    Text = "Theme",
                    Icon = new PackIconMaterial { Kind = PackIconMaterialKind.ThemeLightDark, Height = 32, Width = 32 },
                    NavigationDestination = "ThemeView",
                    Description = "Customize application appearance"

                },
                new NavigationItemModel
                {
                    Text = "Telegram Notification",
                    Icon = new PackIconForkAwesome{ Kind = PackIconForkAwesomeKind.Telegram, Height = 32, Width = 32 },
                    NavigationDestination = "TelegramNotificationView",
                    Description = "Enable/disable the Telegram Bot notification"

                }
            };
        }
    }
}
