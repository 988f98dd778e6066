/*
 * Registers the mirroring plug-in with the host. Prism calls RegisterTypes before OnInitialized,
 * and the resolves in OnInitialized depend on the singletons registered first. RegisterTypes also
 * tells the shared data connection which slave-account properties to skip, and builds one profile
 * repository per mirroring direction plus a combined IProfile repository over the same instances.
 * OnInitialized then adds the home, menu and settings entries and hands the resolved service and
 * task to the host managers. The constructor-injected fields are the only state shared between the
 * two calls.
 */
using System.Collections.Generic;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.ScheduledTasks;
using melveVik.MirroringModule.Services;
using melveVik.MirroringModule.Settings;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Views;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Models;
using melveVik.SharedModule.ObservableCollections;
using Prism.Ioc;
using Prism.Modularity;
using Services;
using ScheduledTasks;
using MahApps.Metro.IconPacks;

namespace melveVik.MirroringModule;

/// <summary>
/// Prism loads the named modules before this one, so anything they register is in place when this
/// constructor is resolved.
/// </summary>
[ModuleDependency("SharedModule")]
[ModuleDependency("CtraderAccountsModule")]
public class Module : IModule {
    /// <summary>
    /// Host-owned collections and managers. Only _dataConnection is used in RegisterTypes; the
    /// others are filled in OnInitialized.
    /// </summary>
    private readonly HomeLauncherItemsCollection _homeLauncherItemsCollection;
    private readonly ServiceManager _serviceManager;
    private readonly MenuItemsCollection _menuItemsCollection;
    private readonly SettingsLauncherItemsCollection _settingsLauncherItemsCollection;
    private readonly IDataConnection _dataConnection;
    private readonly ScheduledTaskManager _scheduledTaskManager;

    /// <summary>
    /// Prism builds the module through the container, so every parameter type must already be
    /// registered by the host or by the dependency modules.
    /// </summary>
    public Module(HomeLauncherItemsCollection homeLauncherItemsCollection,
        ServiceManager serviceManager, SettingsLauncherItemsCollection settingsLauncherItemsCollection,
        MenuItemsCollection menuItemsCollection, IDataConnection dataConnection,
        ScheduledTaskManager scheduledTaskManager) {
        _homeLauncherItemsCollection = homeLauncherItemsCollection;
        _serviceManager = serviceManager;
        _settingsLauncherItemsCollection = settingsLauncherItemsCollection;
        _dataConnection = dataConnection;
        _scheduledTaskManager = scheduledTaskManager;
        _menuItemsCollection = menuItemsCollection;
    }

    public void OnInitialized(IContainerProvider containerProvider) {
        // nameof keeps each NavigationDestination string equal to the view's class name, so
        // renaming a view updates its navigation target at compile time.
        _homeLauncherItemsCollection.Add(new NavigationItemModel {
            Text = "Mirroring Profiles",
            Icon = new PackIconFontAwesome { Kind = (PackIconFontAwesomeKind)343, Height = 64, Width = 64 },
            NavigationDestination = nameof(ProfilesView),
            Description = "Copy a trading account orders to other trading accounts"
        });

        // ChildViews holds class names, not instances.
        _menuItemsCollection.MainItems.Add(new NavigationItemModel {
            Text = "Mirroring Profiles",
            Icon = new PackIconFontAwesome { Kind = (PackIconFontAwesomeKind)343 },
            NavigationDestination = nameof(ProfilesView),
            ChildViews = new[] {
                nameof(CtraderToCtraderProfileCreatorView),
                nameof(CtraderToMt4ProfileCreatorView),
                nameof(Mt4ToCtraderProfileCreatorView),
                nameof(CtraderToMt5ProfileCreatorView),
                nameof(Mt5ToCtraderProfileCreatorView)
            }
        });
        
        _settingsLauncherItemsCollection.Add(new NavigationItemModel {
            Text = "MetaTrader EA(s) Installer",
            Icon = new PackIconMaterial { Kind = PackIconMaterialKind.Robot, Height = 32, Width = 32 },
            NavigationDestination = nameof(MetaTraderEaInstallerView),
            Description = "Install/Copy the MetaTrader 4/5 melveVik mirroring expert advisors"
        });

        // This resolve returns the singleton registered in RegisterTypes, so the service manager
        // holds the same MirroringService that any other consumer receives.
        var mirroringService = containerProvider.Resolve<MirroringService>();
        _serviceManager.RegisterService(mirroringService);

        // Like the service above, the installer task is the container's single instance, so the
        // scheduled-task manager and any view share its state.
        var metaTraderEaInstallerTask = containerProvider.Resolve<MtEaInstallerTask>();
        _scheduledTaskManager.Register(metaTraderEaInstallerTask);
    }

    public void RegisterTypes(IContainerRegistry containerRegistry) {
        // Singletons give one shared instance per container; registering them transiently would
        // make OnInitialized register a copy that no other consumer sees.
        containerRegistry.RegisterSingleton<ProfileColumnsSettings>();
        containerRegistry.RegisterSingleton<MirroringService>();
        containerRegistry.RegisterSingleton<MtEaInstallerTask>();

        // Each Ignore call names one property of one slave-account type for the data connection to
        // leave out. Types with a cTrader slave skip Model, Token and MirrorOrders, while types
        // with a MetaTrader slave skip Orders instead. All of these calls run before any
        // repository below is created on the same connection. A new property that should not be
        // stored needs its own line here for each type.
        _dataConnection.Ignore<CtraderToCtraderSlaveAccount>(account => account.Symbols);
        _dataConnection.Ignore<CtraderToCtraderSlaveAccount>(account => account.SymbolMappings);
        _dataConnection.Ignore<CtraderToCtraderSlaveAccount>(account => account.Model);
        _dataConnection.Ignore<CtraderToCtraderSlaveAccount>(account => account.Token);
        _dataConnection.Ignore<CtraderToCtraderSlaveAccount>(account => account.MirrorOrders);
        _dataConnection.Ignore<CtraderToCtraderSlaveAccount>(account => account.IsMinEquityReached);
        _dataConnection.Ignore<CtraderToCtraderSlaveAccount>(account => account.Balance);
        _dataConnection.Ignore<CtraderToCtraderSlaveAccount>(account => account.Equity);

        _dataConnection.Ignore<CtraderToMt4SlaveAccount>(account => account.Symbols);
        _dataConnection.Ignore<CtraderToMt4SlaveAccount>(account => account.SymbolMappings);
        _dataConnection.Ignore<CtraderToMt4SlaveAccount>(account => account.Orders);
        _dataConnection.Ignore<CtraderToMt4SlaveAccount>(account => account.IsMinEquityReached);
        _dataConnection.Ignore<CtraderToMt4SlaveAccount>(account => account.Balance);
        _dataConnection.Ignore<CtraderToMt4SlaveAccount>(account => account.Equity);

        _dataConnection.Ignore<CtraderToMt5SlaveAccount>(account => account.Symbols);
        _dataConnection.Ignore<CtraderToMt5SlaveAccount>(account => account.SymbolMappings);
        _dataConnection.Ignore<CtraderToMt5SlaveAccount>(account => account.Orders);
        _dataConnection.Ignore<CtraderToMt5SlaveAccount>(account => account.IsMinEquityReached);
        _dataConnection.Ignore<CtraderToMt5SlaveAccount>(account => account.Balance);
        _dataConnection.Ignore<CtraderToMt5SlaveAccount>(account => account.Equity);

        _dataConnection.Ignore<Mt4ToCtraderSlaveAccount>(account => account.Symbols);
        _dataConnection.Ignore<Mt4ToCtraderSlaveAccount>(account => account.SymbolMappings);
        _dataConnection.Ignore<Mt4ToCtraderSlaveAccount>(account => account.Model);
        _dataConnection.Ignore<Mt4ToCtraderSlaveAccount>(account => account.Token);
        _dataConnection.Ignore<Mt4ToCtraderSlaveAccount>(account => account.MirrorOrders);
        _dataConnection.Ignore<Mt4ToCtraderSlaveAccount>(account => account.IsMinEquityReached);
        _dataConnection.Ignore<Mt4ToCtraderSlaveAccount>(account => account.Balance);
        _dataConnection.Ignore<Mt4ToCtraderSlaveAccount>(account => account.Equity);

        _dataConnection.Ignore<Mt5ToCtraderSlaveAccount>(account => account.Symbols);
        _dataConnection.Ignore<Mt5ToCtraderSlaveAccount>(account => account.SymbolMappings);
        _dataConnection.Ignore<Mt5ToCtraderSlaveAccount>(account => account.Model);
        _dataConnection.Ignore<Mt5ToCtraderSlaveAccount>(account => account.Token);
        _dataConnection.Ignore<Mt5ToCtraderSlaveAccount>(account => account.MirrorOrders);
        _dataConnection.Ignore<Mt5ToCtraderSlaveAccount>(account => account.IsMinEquityReached);
        _dataConnection.Ignore<Mt5ToCtraderSlaveAccount>(account => account.Balance);
        _dataConnection.Ignore<Mt5ToCtraderSlaveAccount>(account => account.Equity);

        // Id = Name makes the profile's Name its key, so two profiles of the same type with the
        // same name map to one key. The instance is built once here and registered as-is, so every
        // consumer of this interface shares it.
        var ctraderToCtraderProfileRepository =
            new EntityRepository<CtraderToCtraderProfile>(_dataConnection,
                new EntityConfiguration<CtraderToCtraderProfile> { Id = profile => profile.Name });
        containerRegistry.RegisterInstance<IEntityRepository<CtraderToCtraderProfile>>(
            ctraderToCtraderProfileRepository);
        
        var ctraderToMt4ProfileRepository =
            new EntityRepository<CtraderToMt4Profile>(_dataConnection,
                new EntityConfiguration<CtraderToMt4Profile> { Id = profile => profile.Name });
        containerRegistry.RegisterInstance<IEntityRepository<CtraderToMt4Profile>>(ctraderToMt4ProfileRepository);
        
        var ctraderToMt5ProfileRepository =
            new EntityRepository<CtraderToMt5Profile>(_dataConnection,
                new EntityConfiguration<CtraderToMt5Profile> { Id = profile => profile.Name });
        containerRegistry.RegisterInstance<IEntityRepository<CtraderToMt5Profile>>(ctraderToMt5ProfileRepository);
        
        var mt4ToCtraderProfileRepository =
            new EntityRepository<Mt4ToCtraderProfile>(_dataConnection,
                new EntityConfiguration<Mt4ToCtraderProfile> { Id = profile => profile.Name });
        containerRegistry.RegisterInstance<IEntityRepository<Mt4ToCtraderProfile>>(mt4ToCtraderProfileRepository);

        var mt5ToCtraderProfileRepository =
            new EntityRepository<Mt5ToCtraderProfile>(_dataConnection,
                new EntityConfiguration<Mt5ToCtraderProfile> { Id = profile => profile.Name });
        containerRegistry.RegisterInstance<IEntityRepository<Mt5ToCtraderProfile>>(mt5ToCtraderProfileRepository);

        // The combined repository is given the same five instances that were registered above, so
        // the typed and combined views of a profile type use one repository. A new profile type
        // must be added both here and as its own registration.
        var profileRepository = new RepositoryContainer<IProfile>(new IRepository[] {
            ctraderToCtraderProfileRepository, ctraderToMt4ProfileRepository, ctraderToMt5ProfileRepository,
            mt4ToCtraderProfileRepository, mt5ToCtraderProfileRepository
        });

        // Code that asks for IEntityRepository<IProfile> reaches every profile type without
        // knowing which one it holds.
        containerRegistry.RegisterInstance<IEntityRepository<IProfile>>(profileRepository);
    }
}
