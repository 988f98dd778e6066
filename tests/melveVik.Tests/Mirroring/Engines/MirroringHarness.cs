/*
 * Builds the mirroring stack the engine tests run against: an in-process broker server started
 * from SeedJson, the static Open API settings pointed at its ports, and the accounts module's
 * repositories over a temporary LiteDB file, all joined in one MirroringService. The constructor
 * is private, so tests get a harness from Start, which connects, stores the seed's accounts and
 * users, and only then starts the registered services. Tests read the server's positions and
 * orders, the published statuses and the notifications through the harness, and poll for them with
 * Until. Dispose tears the stack down in reverse and deletes the database file.
 */
using BrokerServer;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Events;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.Services;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;
using melveVik.Services.Data.Core;
using melveVik.Services.Data.LiteDb;
using melveVik.Services.Logging.Core;
using melveVik.Services.Notification.Core;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.ObservableCollections;
using OpenAPI;
using OpenAPI.Models;
using OpenAPI.Net;
using OpenAPI.Net.Helpers;
using Prism.Events;
using Prism.Ioc;
using Services;
using Xunit;

namespace melveVik.Tests.Mirroring.Engines;

// The Open API address is process-wide: these tests run alone, after the parallel ones.
[CollectionDefinition(nameof(MirroringHarness), DisableParallelization = true)]
public class MirroringHarnessCollection
{
}

/// <summary>
/// The mirroring service as the shell joins it: the accounts module's repositories over a LiteDB file,
/// the real Open API services connected to the broker server stand-in (in-process, free loopback
/// ports) with every account of the seed authorized and stored, and a Prism event aggregator.
/// Account 6001 (live) is the master; 6002-6005 (demo, 10000 / 20000 / 10000 / 10000) are slaves;
/// 6006 belongs to another user whose token the harness does not authorize.
/// </summary>
public sealed class MirroringHarness : IDisposable
{
    /// <summary>
    /// These ids must equal the seed's account ids. Start stores only the accounts returned for
    /// AccessToken, so Account(OtherSlave) throws until a test stores that account itself with
    /// Store.
    /// </summary>
    public const long Master = 6001, SlaveA = 6002, SlaveB = 6003, SlaveC = 6004, SlaveD = 6005, OtherSlave = 6006;
    public const string OtherAccessToken = "other-token";
    /// <summary>
    /// Must equal the first seed user's access token: Start lists the accounts to store with it.
    /// </summary>
    private const string AccessToken = "mirror-token";

    /// <summary>
    /// Every harness starts a fresh server from this seed, so each test begins with the same
    /// balances and no positions or orders.
    /// </summary>
    private const string SeedJson = """
        {
          "assets": [ { "id": 1, "name": "EUR" }, { "id": 2, "name": "USD" }, { "id": 3, "name": "GBP" } ],
          "symbols": [
            { "id": 1, "name": "EURUSD", "baseAsset": "EUR", "quoteAsset": "USD", "bid": 1.085, "ask": 1.0851 },
            { "id": 2, "name": "GBPUSD", "baseAsset": "GBP", "quoteAsset": "USD", "bid": 1.27, "ask": 1.2701 } ],
          "users": [ { "userId": 7101, "authCode": "mirror-code", "accessToken": "mirror-token", "refreshToken": "mirror-refresh",
            "accounts": [
              { "id": 6001, "login": 4001, "live": true, "balance": 10000 },
              { "id": 6002, "login": 4002, "live": false, "balance": 10000 },
              { "id": 6003, "login": 4003, "live": false, "balance": 20000 },
              { "id": 6004, "login": 4004, "live": false, "balance": 10000 },
              { "id": 6005, "login": 4005, "live": false, "balance": 10000 } ] },
            { "userId": 7102, "authCode": "other-code", "accessToken": "other-token", "refreshToken": "other-refresh",
              "accounts": [ { "id": 6006, "login": 4006, "live": false, "balance": 10000 } ] } ]
        }
        """;

    /// <summary>
    /// A new Guid per harness gives each test its own database file, which Dispose deletes.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"melveVik-engines-{Guid.NewGuid():N}.db");
    private readonly LiteDbDataConnection _connection;
    private readonly ServiceManager _serviceManager = new();
    /// <summary>
    /// Holds every account passed to Store, keyed by id. Account reads from it, and Store compares
    /// its count with the repository's.
    /// </summary>
    private readonly Dictionary<long, AccountModel> _accounts = new();

    /// <summary>
    /// Discards every log call; tests check notifications, not logs.
    /// </summary>
    private sealed class Logger : ILogger
    {
        public void Error(string message) { }
        public void Warn(string message) { }
        public void Fatal(string message) { }
        public void Exception(Exception exception) { }
    }

    private sealed class Notifications : INotificationService
    {
        public List<string> Messages { get; } = new();

        public Task Send(string message, NotificationLevel level)
        {
            // Engines send notifications from their own threads, so the list is locked here and
            // copied under the same lock by NotificationMessages.
            lock (Messages) Messages.Add(message);
            return Task.CompletedTask;
        }
    }

    private readonly Notifications _notifications = new();

    private MirroringHarness()
    {
        // Makes SynchronizationContext.Current non-null on the thread that builds the harness.
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        Events = new EventAggregator();
        // Status events may be published from engine threads, so additions are locked. Tests
        // compare the list in publication order, e.g. Running then Stopped.
        Events.GetEvent<ProfileStatusChangedEvent>().Subscribe(profile => { lock (Statuses) Statuses.Add(profile.Status); });

        Server = Server.Start(Seed.Parse(SeedJson));
        // OpenApiSettings is static and shared by the whole process, which is why the collection
        // above disables parallelization. It is set here, before the service is created and
        // connected.
        OpenApiSettings.Host = "127.0.0.1";
        OpenApiSettings.LivePort = Server.LivePort;
        OpenApiSettings.DemoPort = Server.DemoPort;
        Api = new OpenApiService();
        TradingAccounts = new TradingAccountsService(Api);

        _connection = new LiteDbDataConnection($"Filename={_path};Upgrade=true");
        var container = new PrismContainer();
        // Only the module's type registrations are used: it gets its own throwaway collections and
        // ServiceManager, and just the two repositories are resolved from the container.
        new CtraderAccountsModule.Module(new HomeLauncherItemsCollection(), new ServiceManager(), new SettingsLauncherItemsCollection(),
            new MenuItemsCollection(), _connection).RegisterTypes(container);
        var accountsRepository = container.Resolve<IEntityRepository<AccountModel>>();
        var profilesRepository = container.Resolve<IEntityRepository<ProfileModel>>();

        Mirroring = new MirroringService(accountsRepository, profilesRepository, Events, new CustomDialogCoordinator(), Api, TradingAccounts,
            new Logger(), _notifications);
        // Registered so that Start starts the service and Dispose stops it.
        _serviceManager.RegisterService(Mirroring);
        AccountsRepository = accountsRepository;
        ProfilesRepository = profilesRepository;
    }

    public Server Server { get; }
    public OpenApiService Api { get; }
    public TradingAccountsService TradingAccounts { get; }
    public EventAggregator Events { get; }
    public MirroringService Mirroring { get; }
    public IEntityRepository<AccountModel> AccountsRepository { get; }
    public IEntityRepository<ProfileModel> ProfilesRepository { get; }
    public List<ProfileStatus> Statuses { get; } = new();

    public string[] NotificationMessages
    {
        // Returns a copy, so callers can enumerate it while new notifications arrive.
        get { lock (_notifications.Messages) return _notifications.Messages.ToArray(); }
    }

    /// <summary>Connects, authorizes and stores the accounts as the accounts module does, then starts the service.</summary>
    public static async Task<MirroringHarness> Start()
    {
        var harness = new MirroringHarness();
        // Order matters: the API must be connected and the trading accounts service told so before
        // accounts can be listed with the token.
        await harness.Api.Connect(new ApiCredentials { ClientId = "client", Secret = "secret" });
        harness.TradingAccounts.OnConnected();
        var profile = User(7101, AccessToken);
        // FromAccount links each account to the 7101 user profile that is stored alongside.
        var accounts = (await harness.TradingAccounts.GetAccounts(AccessToken)).Select(account => AccountModel.FromAccount(account, profile));
        // The other user's profile is stored too, though its accounts are not.
        await harness.ProfilesRepository.Add(profile, harness.OtherUser);
        await harness.Store(accounts.ToArray());
        // Services start last, so the mirroring service starts with the accounts and profiles
        // already stored.
        await harness._serviceManager.StartServices();
        return harness;
    }

    public ProfileModel OtherUser { get; } = User(7102, OtherAccessToken);

    private static ProfileModel User(long userId, string accessToken) => new()
    {
        UserId = userId,
        Token = new TokenModel { UserId = userId, AccessToken = accessToken, RefreshToken = "refresh", ExpiresIn = DateTimeOffset.UtcNow.AddDays(30) }
    };

    /// <summary>
    /// Stores accounts as the accounts module does and waits until the repository gives them back.
    /// The first read waits a little: LiteDB can fail ("page type must be collection page") when a
    /// collection is read while its first insert, queued by the data connection, is creating it.
    /// </summary>
    public async Task Store(params AccountModel[] accounts)
    {
        foreach (var account in accounts) _accounts[account.Id] = account;
        await AccountsRepository.Add(accounts);
        // Waits a fixed 500 ms, then polls at most 100 × 50 ms = 5 s more. If the repository still
        // holds fewer accounts than _accounts, it returns without error.
        await Task.Delay(500);
        for (var i = 0; i < 100 && (await AccountsRepository.GetAll()).Count() < _accounts.Count; i++)
            await Task.Delay(50);
    }

    public AccountModel Account(long id) => _accounts[id];

    /// <summary>
    /// The symbol ids 1 and 2 are the seed's ids for EURUSD and GBPUSD, and the master is account
    /// 6001.
    /// </summary>
    public CtraderToCtraderProfile Profile(string name, params CtraderToCtraderSlaveAccount[] slaves) => new()
    {
        Name = name,
        RelationalMasterAccount = new CtraderToCtraderMasterAccount { AccountId = Master, AccountNumber = Account(Master).Number },
        RelationalSlaveAccounts = slaves.ToList(),
        RelationalSymbols = new List<CtraderToCtraderSymbol>
        {
            new() { Name = "EURUSD", SymbolId = 1, IsSelected = true },
            new() { Name = "GBPUSD", SymbolId = 2, IsSelected = true }
        }
    };

    /// <summary>
    /// Sets limit and stop order copying on top of the slave's defaults.
    /// </summary>
    public CtraderToCtraderSlaveAccount Slave(long id, VolumeType volumeType = VolumeType.Multiplier, decimal volumeAmount = 1) => new()
    {
        AccountId = id,
        AccountNumber = Account(id).Number,
        VolumeType = volumeType,
        VolumeAmount = volumeAmount,
        CopyLimitOrders = true,
        CopyStopOrders = true
    };

    public ProtoOAPosition[] Positions(long accountId) => Server.GetPositions(accountId).ToArray();

    public ProtoOAOrder[] Orders(long accountId) => Server.GetOrders(accountId).ToArray();

    /// <summary>
    /// Volumes are in hundredths of a unit, so 10_000_000 is 1 lot; for example, 5_000_000 gives
    /// 0.5.
    /// </summary>
    public static double Lots(long volume) => volume / 10_000_000d;

    /// <summary>Polls for up to 12 s (the engines wait up to 10 s for a slave's own events).</summary>
    public static async Task<bool> Until(Func<bool> done)
    {
        // 240 waits of 50 ms add up to the 12 s. The condition is checked once more after the
        // loop, so it can still pass if it became true during the last wait.
        for (var i = 0; i < 240 && !done(); i++)
            await Task.Delay(50);
        return done();
    }

    public void Dispose()
    {
        // Waits at most 10 s for the services to stop, so a hung engine cannot block Dispose. The
        // services stop before the API and server they use go away, and the LiteDB connection
        // releases the file before it is deleted.
        _serviceManager.StopServices().Wait(TimeSpan.FromSeconds(10));
        Api.Disconnect();
        Server.Dispose();
        _connection.Dispose();
        File.Delete(_path);
    }
}
