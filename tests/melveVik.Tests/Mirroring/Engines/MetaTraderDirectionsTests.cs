using System.Net;
using System.Net.Sockets;
using System.Reflection;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Engines;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Extensions;
using melveVik.MirroringModule.Helpers;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.SymbolMappings;
using MetaTraderTerminal;
using OpenAPI.Net;
using Xunit;
using static melveVik.Tests.Mirroring.Engines.MirroringHarness;

namespace melveVik.Tests.Mirroring.Engines;

// The four MetaTrader directions cannot run end to end on Linux: the app's MetaTrader read loops join
// lines with Environment.NewLine ("\n" here) and then look for "<keyword>\r\n". These tests run the
// steps the engines take once a message is understood, through the same classes.
[Collection(nameof(MirroringHarness))]
public class MetaTraderDirectionsTests
{
    // What Mt4/Mt5ToCtraderEngine.ExecuteOrderOnSlaveAccount does with an order of the master's "orders" reply.
    [Fact]
    public async Task A_MetaTrader_master_order_is_placed_on_the_slave_as_the_engines_build_it()
    {
        using var harness = await MirroringHarness.Start();
        var profile = new Mt5ToCtraderProfile { Name = "Mt5" };
        var slave = new Mt5ToCtraderSlaveAccount { AccountId = SlaveA, Model = harness.Account(SlaveA), VolumeAmount = 2 };
        var symbol = slave.Model.Symbols.First(item => item.Name == "EURUSD");

        async Task Copy(MetaTraderOrderModel order, bool reverse)
        {
            var volume = await slave.GetVolumeInUnits(order.Volume, order.Symbol, symbol, harness.TradingAccounts, null);
            var request = profile.GetCreateOrderMessage(order, SlaveA, symbol, volume!.Value, reverse);
            await harness.Api.SendMessage(request, request.PayloadType, false);
        }

        await Copy(new MetaTraderOrderModel { Ticket = 11, Type = MetaTraderOrderType.BuyStopLimit, Symbol = "EURUSD", Volume = 0.5m, Price = 1.09, StopLimitPrice = 1.0895 }, false);
        Assert.True(await Until(() => harness.Orders(SlaveA).Length == 1), harness.Server.Describe(SlaveA));
        var stopLimit = harness.Orders(SlaveA)[0];
        Assert.Equal((ProtoOAOrderType.StopLimit, ProtoOATradeSide.Buy, 1.09, 50L, 1d, "Mt5|11"),
            (stopLimit.OrderType, stopLimit.TradeData.TradeSide, stopLimit.StopPrice, stopLimit.SlippageInPoints, Lots(stopLimit.TradeData.Volume), stopLimit.TradeData.Label));

        // Reversed, the master's take profit distance becomes the stop loss and the other way round.
        await Copy(new MetaTraderOrderModel { Ticket = 12, Type = MetaTraderOrderType.BuyMarket, Symbol = "EURUSD", Volume = 0.5m, Price = 1.085, StopLoss = 1.08, TakeProfit = 1.095 }, true);
        Assert.True(await Until(() => harness.Positions(SlaveA).Length == 1), harness.Server.Describe(SlaveA));
        var position = harness.Positions(SlaveA)[0];
        Assert.Equal((ProtoOATradeSide.Sell, 1.095, 1.08, "Mt5|12"), (position.TradeData.TradeSide, position.StopLoss, position.TakeProfit, position.TradeData.Label));
    }

    // A mapping that copies the take profit but not the stop loss gates the copy's levels, also when reversed.
    [Fact]
    public void A_mapping_gates_the_levels_of_the_reversed_copy()
    {
        var order = new MetaTraderOrderModel { Ticket = 13, Type = MetaTraderOrderType.BuyMarket, Symbol = "EURUSD", Volume = 0.5m, Price = 1.085, StopLoss = 1.08, TakeProfit = 1.095 };
        var request = new Mt5ToCtraderProfile { Name = "Mt5" }.GetCreateOrderMessage(order, SlaveA, new SymbolModel { Name = "EURUSD", Digits = 5 }, 50_000, true,
            new CtraderSymbolMapping { CopyStopLoss = false, CopyTakeProfit = true });
        Assert.Equal((false, true, 500L), (request.HasRelativeStopLoss, request.HasRelativeTakeProfit, request.RelativeTakeProfit));
    }

    // The engines' filters: a filled limit order is a market copy, and a reversed copy is checked against the side it trades.
    [Fact]
    public void A_slave_copies_only_the_kinds_and_sides_it_allows()
    {
        var slave = new CtraderToMt4SlaveAccount { CopyMarketOrders = false, CopyLimitOrders = true, CopySell = false, ReverseTrading = true };
        Assert.False(slave.IsOrderTypeValid(new ProtoOAOrder { OrderType = ProtoOAOrderType.Limit, OrderStatus = ProtoOAOrderStatus.OrderStatusFilled }));
        Assert.False(slave.IsOrderTradeSideValid(ProtoOATradeSide.Buy));
    }

    // CtraderToMt4/Mt5Engine compare a slave's equity with its minimum after UpdateBalanceAndEquity; a terminal that does not answer leaves the known values.
    [Fact]
    public async Task A_silent_terminal_leaves_the_known_balance_and_equity()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var terminal = await listener.AcceptTcpClientAsync();
        var slave = new CtraderToMt4SlaveAccount { Balance = 1000, Equity = 900 };

        await slave.UpdateBalanceAndEquity(new MetaTraderAccountServer(0), client);
        listener.Stop();
        Assert.Equal((1000m, 900m), (slave.Balance, slave.Equity));
    }

    // Mt4ToCtraderEngine / Mt5ToCtraderEngine: the app polls the master EA with "orders" and stops the
    // profile when the EA closes the connection.
    [Theory]
    [InlineData("mt4")]
    [InlineData("mt5")]
    public async Task A_MetaTrader_master_profile_stops_itself_when_the_master_EA_goes_away(string platform)
    {
        using var harness = await MirroringHarness.Start();
        using var master = new Terminal(new TerminalSeed { Platform = platform, Role = "master", Port = 0 });
        master.Start();
        IProfile profile = platform == "mt4"
            ? new Mt4ToCtraderProfile
            {
                Name = "Mt4 master", RelationalMasterAccount = new Mt4ToCtraderMasterAccount { Port = master.Port },
                RelationalSlaveAccounts = new() { new Mt4ToCtraderSlaveAccount { AccountId = SlaveA, AccountNumber = harness.Account(SlaveA).Number } }
            }
            : new Mt5ToCtraderProfile
            {
                Name = "Mt5 master", RelationalMasterAccount = new Mt5ToCtraderMasterAccount { Port = master.Port },
                RelationalSlaveAccounts = new() { new Mt5ToCtraderSlaveAccount { AccountId = SlaveA, AccountNumber = harness.Account(SlaveA).Number } }
            };

        Assert.True(await harness.Mirroring.TryStartProfile(profile));
        await master.WaitForCommandAsync(command => command == "orders", TimeSpan.FromSeconds(5));

        master.Stop();
        Assert.True(await Until(() => harness.Statuses.Count == 2));
        Assert.Equal(new[] { ProfileStatus.Running, ProfileStatus.Stopped }, harness.Statuses);
        // The service sends the notification after it publishes the status.
        Assert.True(await Until(() => harness.NotificationMessages.Any(message => message.Contains("Lost the connection with the Master EA"))));
    }

    // CtraderToMt4Engine / CtraderToMt5Engine: a slave EA's hello is answered with the profile name and
    // a symbols request; a message that is neither is reported and the profile keeps running.
    [Theory]
    [InlineData("mt4")]
    [InlineData("mt5")]
    public async Task A_slave_EA_is_greeted_and_an_unknown_message_is_reported(string platform)
    {
        using var harness = await MirroringHarness.Start();
        var port = FreePort();
        var master = harness.Account(Master).Number;
        IProfile profile = platform == "mt4"
            ? new CtraderToMt4Profile
            {
                Name = "Mt4 slave", Port = port, RelationalMasterAccount = new CtraderToMt4MasterAccount { AccountId = Master, AccountNumber = master },
                RelationalSlaveAccounts = new() { new CtraderToMt4SlaveAccount { AccountNumber = 777 } },
                RelationalSymbols = new() { new CtraderToMt4Symbol { Name = "EURUSD", SymbolId = 1, IsSelected = true } }
            }
            : new CtraderToMt5Profile
            {
                Name = "Mt5 slave", Port = port, RelationalMasterAccount = new CtraderToMt5MasterAccount { AccountId = Master, AccountNumber = master },
                RelationalSlaveAccounts = new() { new CtraderToMt5SlaveAccount { AccountNumber = 777 } },
                RelationalSymbols = new() { new CtraderToMt5Symbol { Name = "EURUSD", SymbolId = 1, IsSelected = true } }
            };
        Assert.True(await harness.Mirroring.TryStartProfile(profile));

        using var slave = new Terminal(new TerminalSeed { AccountNumber = 777, Platform = platform, Port = port, Symbols = { new SymbolSeed() } });
        slave.Start();
        await slave.WaitForCommandAsync(command => command == "0,symbols", TimeSpan.FromSeconds(5));
        Assert.Equal(profile.Name, slave.ProfileName);

        using (var stranger = new TcpClient())
        {
            await stranger.ConnectAsync(IPAddress.Loopback, port);
            var writer = new StreamWriter(stranger.GetStream());
            await writer.WriteAsync("hello\r\neof\r\n");
            await writer.FlushAsync();
            Assert.True(await Until(() => harness.NotificationMessages.Any(message => message.Contains("invalid message"))));
        }

        Assert.Equal(ProfileStatus.Running, harness.Mirroring.GetProfileStatus(profile));
        Assert.True(await harness.Mirroring.TryStopProfile(profile));
        Assert.True(await Until(() => !slave.IsConnected));
    }

    // Mt4ToCtraderEngine / Mt5ToCtraderEngine.TryStart: a start that fails leaves the engine stopped.
    [Theory]
    [InlineData("mt4")]
    [InlineData("mt5")]
    public async Task A_MetaTrader_master_profile_that_cannot_start_is_left_stopped(string platform)
    {
        using var harness = await MirroringHarness.Start();
        var (engine, _) = Engine(harness, platform, FreePort());
        var errors = new List<string>();
        engine.OnError += (_, error) => errors.Add(error);

        await Assert.ThrowsAsync<InvalidOperationException>(engine.TryStart);
        Assert.False(engine.IsRunning);

        // A slave account whose user has no stored profile is reported, not thrown.
        await harness.ProfilesRepository.Remove((await harness.ProfilesRepository.GetAll()).ToArray());
        Assert.True(await Until(() => !harness.ProfilesRepository.GetAll().Result.Any()));
        Assert.False(await engine.TryStart());
        Assert.False(engine.IsRunning);
        Assert.Contains(errors, error => error.Contains("token"));
    }

    // The engines' snapshot sync (SyncOpenOrders, run by reflection: the listener does not run here)
    // tops a slave position that is smaller than the master's up by the difference.
    [Theory]
    [InlineData("mt4")]
    [InlineData("mt5")]
    public async Task A_slave_position_smaller_than_the_master_is_topped_up_on_sync(string platform)
    {
        using var harness = await MirroringHarness.Start();
        var (engine, slave) = Engine(harness, platform, 0);
        var positionId = harness.Server.OpenMarket(SlaveA, "EURUSD", ProtoOATradeSide.Buy, 0.4, $"{engine.Profile.Name}|21");
        var orders = new[] { new MetaTraderOrderModel { Ticket = 21, Type = MetaTraderOrderType.BuyMarket, Symbol = "EURUSD", Volume = 1, Price = 1.085 } };

        await Call(engine, "SetSlaveAccounts");
        await slave.FillMirrorOrders(engine.Profile, harness.TradingAccounts, orders);
        await Call(engine, "SyncOpenOrders", slave, orders);

        Assert.True(await Until(() => harness.Positions(SlaveA) is [{ TradeData.Volume: 10_000_000 } position] && position.PositionId == positionId),
            harness.Server.Describe(SlaveA));
    }

    // The engines' min-equity check: a slave at its minimum has its mirrored position closed, even when
    // the position's last event was its protection order, and is reported once.
    [Theory]
    [InlineData("mt4")]
    [InlineData("mt5")]
    public async Task A_slave_at_its_minimum_equity_has_its_position_closed_and_is_reported_once(string platform)
    {
        using var harness = await MirroringHarness.Start();
        using var master = new Terminal(new TerminalSeed { Platform = platform, Role = "master", Port = 0 });
        master.Start();
        var (engine, slave) = Engine(harness, platform, master.Port);
        slave.MinEquity = 1;
        var errors = new List<string>();
        var exceptions = new List<Exception>();
        engine.OnError += (_, error) => { lock (errors) errors.Add(error); };
        engine.OnException += (_, exception) => exceptions.Add(exception);
        Assert.True(await engine.TryStart());
        using var stop = System.Reactive.Disposables.Disposable.Create(() => engine.TryStop().Wait());

        // Events for the profile's trades arrive while a mirror still waits for its slave order.
        slave.MirrorOrders[33] = new MetaTraderToCtraderMirrorOrderModel();
        slave.MirrorOrders[31] = new MetaTraderToCtraderMirrorOrderModel();
        harness.Server.OpenMarket(SlaveA, "GBPUSD", ProtoOATradeSide.Buy, 0.1, $"{engine.Profile.Name}|34");
        var positionId = harness.Server.OpenMarket(SlaveA, "EURUSD", ProtoOATradeSide.Buy, 0.5, $"{engine.Profile.Name}|31");
        harness.Server.SetStopLossTakeProfit(SlaveA, positionId, 1.08, null);
        Assert.True(await Until(() => slave.MirrorOrders[31].SlaveOrder?.StopLossInPrice == 1.08));
        slave.MirrorOrders.TryRemove(33, out _);
        Assert.Empty(exceptions);

        slave.MinEquity = 1_000_000;
        Assert.True(await Until(() => harness.Positions(SlaveA).All(position => position.PositionId != positionId)), harness.Server.Describe(SlaveA));
        await Task.Delay(2500);
        lock (errors) Assert.Single(errors, error => error.Contains("minimum equity"));
    }

    private static (IEngine Engine, MetaTraderToCtraderSlaveAccount Slave) Engine(MirroringHarness harness, string platform, int port)
    {
        if (platform == "mt4")
        {
            var slave = new Mt4ToCtraderSlaveAccount { AccountId = SlaveA, AccountNumber = harness.Account(SlaveA).Number };
            var profile = new Mt4ToCtraderProfile
            {
                Name = "Mt4 master", RelationalMasterAccount = new Mt4ToCtraderMasterAccount { Port = port }, RelationalSlaveAccounts = new() { slave },
                RelationalSymbols = new() { new Mt4ToCtraderSymbol { Name = "EURUSD", IsSelected = true } }
            };
            return (new Mt4ToCtraderEngine(profile, harness.AccountsRepository, harness.ProfilesRepository, harness.Api, harness.TradingAccounts), slave);
        }

        var mt5Slave = new Mt5ToCtraderSlaveAccount { AccountId = SlaveA, AccountNumber = harness.Account(SlaveA).Number };
        var mt5Profile = new Mt5ToCtraderProfile
        {
            Name = "Mt5 master", RelationalMasterAccount = new Mt5ToCtraderMasterAccount { Port = port }, RelationalSlaveAccounts = new() { mt5Slave },
            RelationalSymbols = new() { new Mt5ToCtraderSymbol { Name = "EURUSD", IsSelected = true } }
        };
        return (new Mt5ToCtraderEngine(mt5Profile, harness.AccountsRepository, harness.ProfilesRepository, harness.Api, harness.TradingAccounts), mt5Slave);
    }

    private static Task Call(object engine, string method, params object[] arguments) =>
        (Task)engine.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(engine, arguments)!;

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A MetaTrader slave of an Open API master (CtraderToMt4/Mt5Engine) is sized in the lots of the
    // symbol its EA reported: step 0.1, 0.1 to 5 lots. The master trades 1 lot.
    [Theory]
    [InlineData(VolumeType.Multiplier, 0.37, 0.4)]
    [InlineData(VolumeType.FixedLots, 9, 5)]
    [InlineData(VolumeType.FixedLots, 0.01, 0.1)]
    public async Task A_MetaTrader_slave_is_sized_in_the_lots_of_its_symbol(VolumeType volumeType, decimal amount, decimal lots)
    {
        var masterSymbol = new SymbolModel { Name = "EURUSD", LotSizeInCents = 10_000_000 };
        var slaveSymbol = new Mt4ToCtraderSymbol { Name = "EURUSD", MinLot = 0.1m, MaxLot = 5, LotsStep = 0.1m };
        var slave = new CtraderToMt4SlaveAccount { VolumeType = volumeType, VolumeAmount = amount };
        using var client = new TcpClient();

        Assert.Equal(lots, await slave.GetVolumeInLots(10_000_000, null, masterSymbol, slaveSymbol, new OpenAPI.TradingAccountsService(null),
            new MetaTraderAccountServer(0), client));
    }
}
