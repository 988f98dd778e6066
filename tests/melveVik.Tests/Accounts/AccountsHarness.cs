/*
 * Builds a fresh world for each test. The broker server is seeded from SeedJson, and the Open API
 * client reaches its live and demo ports through the static OpenApiSettings. The repositories come
 * from Module.RegisterTypes in the container, next to an event aggregator. Tests read back through
 * ReadAccountsUntil or Until because stored writes and server pushes land later. Dispose takes the
 * parts down in reverse of how they depend on each other.
 */
using BrokerServer;
using melveVik.CtraderAccountsModule;
using melveVik.CtraderAccountsModule.Models;
using melveVik.Services.Data.Core;
using melveVik.Services.Data.LiteDb;
using melveVik.SharedModule.ObservableCollections;
using OpenAPI;
using OpenAPI.Models;
using OpenAPI.Net.Helpers;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Services;

namespace melveVik.Tests.Accounts;

/// <summary>
/// The accounts module as the shell joins it: its repositories registered by Module.RegisterTypes over
/// a LiteDB file in the temp folder, the real Open API services connected to the broker server stand-in
/// started in-process on free loopback ports, and a Prism container and event aggregator.
/// </summary>
public sealed class AccountsHarness : IDisposable
{
    /// <summary>
    /// These match the ids and codes in SeedJson, and tests look accounts up by them, so change
    /// both together.
    /// </summary>
    public const long UserId = 7001, LiveAccountId = 5001, DemoAccountId = 5002;
    public const string AuthCode = "auth-code-1", AccessToken = "access-token-1";

    private const string SeedJson = """
        {
          "assets": [ { "id": 1, "name": "EUR" }, { "id": 2, "name": "USD" } ],
          "symbols": [ { "id": 1, "name": "EURUSD", "baseAsset": "EUR", "quoteAsset": "USD", "bid": 1.085, "ask": 1.0851 } ],
          "users": [ { "userId": 7001, "authCode": "auth-code-1", "accessToken": "access-token-1", "refreshToken": "refresh-token-1",
            "accounts": [
              { "id": 5001, "login": 3001001, "live": true, "balance": 10000, "depositAsset": "USD", "leverage": 100, "brokerName": "Loopback Broker", "type": "hedged" },
              { "id": 5002, "login": 3001002, "live": false, "balance": 50000, "depositAsset": "USD", "leverage": 500, "brokerName": "Loopback Broker", "type": "hedged" } ] } ]
        }
        """;

    /// <summary>
    /// A new GUID per harness gives each test its own database file, so tests sharing the temp
    /// folder never see each other's data.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"melveVik-accounts-{Guid.NewGuid():N}.db");
    private readonly LiteDbDataConnection _connection;

    public AccountsHarness()
    {
        // UIThread subscriptions post to the context the event aggregator was created on; here the thread pool.
        var testContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        Events = new EventAggregator();
        SynchronizationContext.SetSynchronizationContext(testContext);

        // OpenApiSettings is static, so this server's ports hold for the whole process until the
        // next harness sets them; the collection in AccountsJobsTests runs these tests one at a
        // time for that reason.
        Server = Server.Start(Seed.Parse(SeedJson));
        OpenApiSettings.Host = "127.0.0.1";
        OpenApiSettings.LivePort = Server.LivePort;
        OpenApiSettings.DemoPort = Server.DemoPort;
        Api = new OpenApiService();
        TradingAccounts = new TradingAccountsService(Api);

        _connection = new LiteDbDataConnection($"Filename={_path};Upgrade=true");
        // The module is built only to call RegisterTypes, which puts its repositories over
        // _connection into Container; the collections passed to it are fresh and not kept.
        new Module(new HomeLauncherItemsCollection(), ServiceManager, new SettingsLauncherItemsCollection(),
            new MenuItemsCollection(), _connection).RegisterTypes(Container);
        // Registered as instances, so anything resolved later from Container gets the same objects
        // the tests hold.
        Container.RegisterInstance<IEventAggregator>(Events);
        Container.RegisterInstance<IRegionManager>(RegionManager);
        Container.RegisterInstance<IOpenApiService>(Api);
        Container.RegisterInstance<ITradingAccountsService>(TradingAccounts);
        // Resolved once and kept, so view models the tests build by hand with these properties
        // share the same repository instances.
        AccountsRepository = Container.Resolve<IEntityRepository<AccountModel>>();
        ProfilesRepository = Container.Resolve<IEntityRepository<ProfileModel>>();
        CategoriesRepository = Container.Resolve<IEntityRepository<CategoryModel>>();
    }

    public Server Server { get; }
    public OpenApiService Api { get; }
    public TradingAccountsService TradingAccounts { get; }
    public EventAggregator Events { get; }
    public PrismContainer Container { get; } = new();
    public DefaultRegionManager RegionManager { get; } = new();
    public ServiceManager ServiceManager { get; } = new();
    public IEntityRepository<AccountModel> AccountsRepository { get; }
    public IEntityRepository<ProfileModel> ProfilesRepository { get; }
    public IEntityRepository<CategoryModel> CategoriesRepository { get; }

    /// <summary>
    /// Each read builds a new ProfileModel whose token expires 30 days from that moment, so two
    /// reads match in content but are never the same object.
    /// </summary>
    public static ProfileModel Profile => new()
    {
        UserId = UserId,
        Token = new TokenModel { UserId = UserId, AccessToken = AccessToken, RefreshToken = "refresh-token-1", ExpiresIn = DateTimeOffset.UtcNow.AddDays(30) }
    };

    /// <summary>
    /// Connects as the monitoring service does and authorizes the token's accounts, giving them as the
    /// module stores them.
    /// </summary>
    public async Task<AccountModel[]> ConnectAndGetAccounts()
    {
        await Api.Connect(new ApiCredentials { ClientId = "client", Secret = "secret" });
        TradingAccounts.OnConnected();
        var accounts = await TradingAccounts.GetAccounts(AccessToken);
        // Ordering by Id puts the live account 5001 at index 0 and the demo 5002 at index 1, which
        // the tests rely on.
        return accounts.Select(account => AccountModel.FromAccount(account, Profile)).OrderBy(account => account.Id).ToArray();
    }

    // Writes go through the connection's queue, so reads poll until they see them.
    public async Task<AccountModel[]> ReadAccountsUntil(Func<AccountModel[], bool> done)
    {
        var accounts = Array.Empty<AccountModel>();
        // The read is assigned inside the condition: up to 100 reads 50 ms apart, about 5 seconds.
        // If done never holds, the last read is still returned, so callers assert on the result
        // themselves.
        for (var i = 0; i < 100 && !done(accounts = (await AccountsRepository.GetAll()).ToArray()); i++)
            await Task.Delay(50);
        return accounts;
    }

    public static async Task<bool> Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
            await Task.Delay(50);
        // done is checked once more after the loop, so a condition that turns true during the last
        // delay still counts.
        return done();
    }

    public static NavigationContext Navigation(string view, NavigationParameters parameters) =>
        new(new Region("Main.ContentRegion", new PrismContainer(), _ => { }).NavigationService, new Uri(view, UriKind.Relative), parameters);

    public void Dispose()
    {
        // The client disconnects before its server closes, and the database connection is disposed
        // before its file is deleted.
        Api.Disconnect();
        Server.Dispose();
        _connection.Dispose();
        File.Delete(_path);
    }
}
