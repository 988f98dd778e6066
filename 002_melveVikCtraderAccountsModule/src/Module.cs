/*
 * Plugs the trading-accounts feature into the host through Prism's module lifecycle, with
 * SharedModule loaded first. Prism calls RegisterTypes before OnInitialized. RegisterTypes
 * registers the settings singletons, one repository each for profiles, categories and accounts
 * over the injected data connection, and two background services. OnInitialized then adds
 * navigation entries to the home launcher, main menu and settings launcher. It also resolves the
 * two services and hands them to the service manager. Beyond the references injected through the
 * constructor, the class keeps no state.
 */
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Services;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.CtraderAccountsModule.Views;
using melveVik.Services.Data.Core;
using melveVik.SharedModule;
using melveVik.SharedModule.Models;
using melveVik.SharedModule.ObservableCollections;
using MahApps.Metro.IconPacks;
using Prism.Ioc;
using Prism.Modularity;
using Services;

namespace melveVik.CtraderAccountsModule;

/// <summary>
/// Prism will not initialize this module until SharedModule has been loaded.
/// </summary>
[ModuleDependency(nameof(SharedModule.SharedModule))]
public class Module : IModule
{
    private readonly HomeLauncherItemsCollection _homeLauncherItemsCollection;
    private readonly ServiceManager _serviceManager;
    private readonly MenuItemsCollection _menuItemsCollection;
    private readonly IDataConnection _dataConnection;
    private readonly SettingsLauncherItemsCollection _settingsLauncherItemsCollection;

    public Module(HomeLauncherItemsCollection homeLauncherItemsCollection, ServiceManager serviceManager,
        SettingsLauncherItemsCollection settingsLauncherItemsCollection, MenuItemsCollection menuItemsCollection,
        IDataConnection dataConnection)
    {
        _homeLauncherItemsCollection = homeLauncherItemsCollection;
        _serviceManager = serviceManager;
        _settingsLauncherItemsCollection = settingsLauncherItemsCollection;
        _menuItemsCollection = menuItemsCollection;
        _dataConnection = dataConnection;
    }

    /// <summary>
    /// Each NavigationDestination holds a view's class name through nameof, so the entry follows a
    /// rename of that view class.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        _homeLauncherItemsCollection.Add(new NavigationItemModel
        {
            Text = "Trading Accounts",
            Icon = new PackIconEntypo { Kind = PackIconEntypoKind.User, Height = 64, Width = 64 },
            NavigationDestination = nameof(AccountsView),
            Description = "Add, remove, and manage trading accounts"
        });

        _menuItemsCollection.MainItems.Add(new NavigationItemModel
        {
            Text = "Trading Accounts",
            Icon = new PackIconEntypo { Kind = PackIconEntypoKind.User },
            NavigationDestination = nameof(AccountsView),
            ChildViews = new[]
                { nameof(AccountView), nameof(AddAccountsWithAuthCodeView) }
        });

        _settingsLauncherItemsCollection.Add(new NavigationItemModel
        {
            Text = "Open API Configuration",
            Icon = new PackIconMaterial { Kind = PackIconMaterialKind.Developer, Height = 32, Width = 32 },
            NavigationDestination = nameof(ApiConfigurationView),
            Description = "Configure cTrader Open API Application"
        });

        // The container can only be resolved from after registration is done, so this happens here
        // rather than in RegisterTypes. Both services were registered as singletons, so the
        // manager receives the same instances that any other consumer resolves.
        var accountsUpdatedService = containerProvider.Resolve<AccountsUpdatedService>();
        _serviceManager.RegisterService(accountsUpdatedService);

        var openApiMonitoringService = containerProvider.Resolve<OpenApiMonitoringService>();
        _serviceManager.RegisterService(openApiMonitoringService);
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // As singletons, each settings class is created once and shared by everything that
        // resolves it.
        containerRegistry.RegisterSingleton<AccountColumnsSettings>();
        containerRegistry.RegisterSingleton<AccountInfoBoxSettings>();
        containerRegistry.RegisterSingleton<ApiSettings>();

        // A profile's identity comes from its UserId rather than from an Id property.
        var profileEntityConfiguration =
            new EntityConfiguration<ProfileModel>
            {
                Id = profile => profile.UserId
            };
        // Registering an already built instance means every request for this interface gets this
        // one repository, bound to the shared data connection.
        containerRegistry.RegisterInstance<IEntityRepository<ProfileModel>>(
            new EntityRepository<ProfileModel>(_dataConnection, profileEntityConfiguration));

        var categoryEntityConfiguration =
            new EntityConfiguration<CategoryModel>
            {
                Id = category => category.Id
            };
        containerRegistry.RegisterInstance<IEntityRepository<CategoryModel>>(
            new EntityRepository<CategoryModel>(_dataConnection, categoryEntityConfiguration));

        // Each EntityReference pairs a name with a selector over the account, one returning its
        // profile and one returning its categories.
        var accountEntityConfiguration =
            new EntityConfiguration<AccountModel>
            {
                Id = account => account.Id,
                References =
                {
                    new EntityReference<AccountModel>(nameof(AccountModel.ProfileModel),
                        account => account.ProfileModel),
                    new EntityReference<AccountModel>(nameof(CategoryModel),
                        account => account.Categories)
                }
            };
        containerRegistry.RegisterInstance<IEntityRepository<AccountModel>>(
            new EntityRepository<AccountModel>(_dataConnection, accountEntityConfiguration));

        // These must stay singletons so that the objects OnInitialized passes to the service
        // manager are the ones other code resolves.
        containerRegistry.RegisterSingleton<AccountsUpdatedService>();
        containerRegistry.RegisterSingleton<OpenApiMonitoringService>();
    }
}
