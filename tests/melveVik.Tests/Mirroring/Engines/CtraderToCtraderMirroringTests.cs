/*
 * Drives cTrader-to-cTrader copying end to end. Each test starts its own MirroringHarness, builds
 * a profile of slave settings, starts it through MirroringService, then trades on the master
 * through harness.Server. It then polls the slaves' positions and orders until the expected copy
 * appears. Account ids, Until and Lots come from MirroringHarness through the static import.
 * Single and SingleOrder wrap the common one-copy poll and pass the server's description of the
 * account as the failure message. Checks that nothing was copied use fixed delays, since a poll
 * for absence would pass at once.
 */
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.SymbolMappings;
using melveVik.MirroringModule.Utils;
using OpenAPI;
using OpenAPI.Models;
using OpenAPI.Net;
using Xunit;
using static melveVik.Tests.Mirroring.Engines.MirroringHarness;

namespace melveVik.Tests.Mirroring.Engines;

// Open API master to Open API slaves, through MirroringService and CtraderToCtraderEngine against the
// broker server stand-in. The master trades through the stand-in's own trading methods.
[Collection(nameof(MirroringHarness))]
public class CtraderToCtraderMirroringTests
{
    /// <summary>
    /// Waits synchronously on Until for exactly one position that passes state, then reads the list
    /// again to return it.
    /// </summary>
    private static ProtoOAPosition Single(MirroringHarness harness, long accountId, Func<ProtoOAPosition, bool> state)
    {
        // The property pattern binds positions only when the array has length 1, so state never
        // sees an empty array.
        Assert.True(Until(() => harness.Positions(accountId) is { Length: 1 } positions && state(positions[0])).Result,
            harness.Server.Describe(accountId));
        return harness.Positions(accountId)[0];
    }

    private static ProtoOAOrder SingleOrder(MirroringHarness harness, long accountId, Func<ProtoOAOrder, bool> state)
    {
        Assert.True(Until(() => harness.Orders(accountId) is { Length: 1 } orders && state(orders[0])).Result,
            harness.Server.Describe(accountId));
        return harness.Orders(accountId)[0];
    }

    [Fact]
    public async Task Slaves_follow_the_master_until_the_profile_stops()
    {
        using var harness = await MirroringHarness.Start();
        var profile = harness.Profile("Follow", harness.Slave(SlaveA));
        Assert.True(await harness.Mirroring.TryStartProfile(profile));

        var positionId = harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);
        // 1 lot on the master is 10 000 000 volume units, the same unit that Lots converts back in
        // the other checks.
        var copy = Single(harness, SlaveA, position => position.TradeData.Volume == 10_000_000);
        Assert.Equal(ProtoOATradeSide.Buy, copy.TradeData.TradeSide);
        // The label holds the profile name first and the master position id last.
        Assert.StartsWith("Follow|", copy.TradeData.Label);
        Assert.EndsWith($"|{positionId}", copy.TradeData.Label);

        harness.Server.SetStopLossTakeProfit(Master, positionId, 1.08, 1.09);
        Single(harness, SlaveA, position => position.StopLoss == 1.08 && position.TakeProfit == 1.09);

        // Null levels on the master remove both levels from the copy.
        harness.Server.SetStopLossTakeProfit(Master, positionId, null, null);
        Single(harness, SlaveA, position => !position.HasStopLoss && !position.HasTakeProfit);

        harness.Server.ClosePosition(Master, positionId, 0.4);
        // Closing 0.4 of the master's 1 lot leaves 0.6 on the slave.
        Single(harness, SlaveA, position => Lots(position.TradeData.Volume) == 0.6);

        harness.Server.ClosePosition(Master, positionId);
        Assert.True(await Until(() => harness.Positions(SlaveA).Length == 0), harness.Server.Describe(SlaveA));

        var orderId = harness.Server.PlacePending(Master, "EURUSD", ProtoOAOrderType.Limit, ProtoOATradeSide.Buy, 0.5, 1.07);
        var pending = SingleOrder(harness, SlaveA, order => order.LimitPrice == 1.07);
        Assert.Equal(0.5, Lots(pending.TradeData.Volume));

        harness.Server.AmendPending(Master, orderId, 1.06);
        SingleOrder(harness, SlaveA, order => order.LimitPrice == 1.06);

        harness.Server.CancelPending(Master, orderId);
        Assert.True(await Until(() => harness.Orders(SlaveA).Length == 0), harness.Server.Describe(SlaveA));

        Assert.True(await harness.Mirroring.TryStopProfile(profile));
        // Running is recorded from the start and Stopped from this stop, in that order.
        Assert.Equal(new[] { ProfileStatus.Running, ProfileStatus.Stopped }, harness.Statuses);
        Assert.Equal(ProfileStatus.Stopped, harness.Mirroring.GetProfileStatus(profile));

        harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);
        // After the stop, the master's new trade must not reach the slave.
        await Task.Delay(1500);
        Assert.Empty(harness.Positions(SlaveA));
    }

    // Master balance and equity are 10000 (equity 9990 after the spread); slave B's balance is 20000.
    [Fact]
    public async Task Each_volume_type_sizes_the_slave_position()
    {
        using var harness = await MirroringHarness.Start();
        // Slave A copies 1 × 0.5 = 0.5 lots and slave C a fixed 0.3. Slave B's 2 lots match its
        // balance of 20000 against the master's 10000, times the master's 1 lot.
        Assert.True(await harness.Mirroring.TryStartProfile(harness.Profile("Sizing",
            harness.Slave(SlaveA, VolumeType.Multiplier, 0.5m), harness.Slave(SlaveB, VolumeType.AutoRiskBalance),
            harness.Slave(SlaveC, VolumeType.FixedLots, 0.3m), harness.Slave(SlaveD, VolumeType.AutoRiskEquity, 2))));

        harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);

        Assert.Equal(0.5, Lots(Single(harness, SlaveA, _ => true).TradeData.Volume));
        Assert.Equal(2, Lots(Single(harness, SlaveB, _ => true).TradeData.Volume));
        Assert.Equal(0.3, Lots(Single(harness, SlaveC, _ => true).TradeData.Volume));
        Assert.Equal(2, Lots(Single(harness, SlaveD, _ => true).TradeData.Volume));
    }

    [Fact]
    public async Task A_reverse_trading_slave_takes_the_other_side_and_swaps_the_levels()
    {
        using var harness = await MirroringHarness.Start();
        var slave = harness.Slave(SlaveA);
        slave.ReverseTrading = true;
        Assert.True(await harness.Mirroring.TryStartProfile(harness.Profile("Reverse", slave)));

        var positionId = harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);
        Assert.Equal(ProtoOATradeSide.Sell, Single(harness, SlaveA, _ => true).TradeData.TradeSide);

        harness.Server.SetStopLossTakeProfit(Master, positionId, 1.08, 1.09);
        // Stop loss 1.08 and take profit 1.09 arrive as 1.09 and 1.08, which puts the stop above
        // the price, as a sell needs.
        Single(harness, SlaveA, position => position.StopLoss == 1.09 && position.TakeProfit == 1.08);

        harness.Server.PlacePending(Master, "EURUSD", ProtoOAOrderType.Limit, ProtoOATradeSide.Buy, 1, 1.07);
        var pending = SingleOrder(harness, SlaveA, _ => true);
        // A buy limit at 1.07 becomes a sell stop at the same price, so the level is read from
        // StopPrice rather than LimitPrice.
        Assert.Equal((ProtoOAOrderType.Stop, ProtoOATradeSide.Sell, 1.07), (pending.OrderType, pending.TradeData.TradeSide, pending.StopPrice));
    }

    // Slave A (balance 10000) stops at equity 9500, reported once; slave B has no minimum. Slave A's
    // copy last heard of its stop loss and take profit, and is still closed as a position.
    [Fact]
    public async Task A_slave_at_its_minimum_equity_is_flattened_and_copies_nothing_more()
    {
        using var harness = await MirroringHarness.Start();
        var guarded = harness.Slave(SlaveA);
        guarded.MinEquity = 9500;
        Assert.True(await harness.Mirroring.TryStartProfile(harness.Profile("Guarded", guarded, harness.Slave(SlaveB))));

        var position = harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);
        Single(harness, SlaveB, _ => true);
        // Both copies must exist before the levels are set, so the update has something to amend.
        Single(harness, SlaveA, _ => true);
        harness.Server.SetStopLossTakeProfit(Master, position, 1.07, 1.1);
        Single(harness, SlaveA, copy => copy.StopLoss == 1.07 && copy.TakeProfit == 1.1);
        await Task.Delay(1500);
        // Before the price moves, slave A's equity stays above 9500 and its copy is left alone.
        Assert.Single(harness.Positions(SlaveA));

        // A 71-pip fall costs the slave's 1 lot 710, leaving equity 9290.
        harness.Server.SetPrice("EURUSD", 1.078, 1.0781);
        Assert.True(await Until(() => harness.Positions(SlaveA).Length == 0), harness.Server.Describe(SlaveA));
        Assert.True(await Until(() => harness.NotificationMessages.Any(message => message.Contains("minimum equity"))));

        harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);
        // Slave B now holds two positions, which shows the master's new trade was processed while
        // slave A stays empty.
        Assert.True(await Until(() => harness.Positions(SlaveB).Length == 2));
        await Task.Delay(1500);
        Assert.Empty(harness.Positions(SlaveA));
        // The minimum-equity message was sent once, not again for the second trade.
        Assert.Single(harness.NotificationMessages, message => message.Contains("minimum equity"));
    }

    // A pair whose slave copy is still on its way (no slave order yet) when the minimum is reached is
    // waited for and passed over; the slave's position is still closed.
    [Fact]
    public async Task A_copy_still_on_its_way_does_not_stop_the_minimum_equity_flattening()
    {
        using var harness = await MirroringHarness.Start();
        var guarded = harness.Slave(SlaveA);
        guarded.MinEquity = 9500;
        Assert.True(await harness.Mirroring.TryStartProfile(harness.Profile("InFlight", guarded)));
        harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);
        Single(harness, SlaveA, _ => true);
        // Adds a pair with no slave order to the slave's MirrorOrders, the state of a copy still
        // on its way.
        guarded.MirrorOrders.TryAdd(0, new CtraderToCtraderMirrorOrderModel());

        harness.Server.SetPrice("EURUSD", 1.078, 1.0781);
        // A fixed pause before the poll, longer than elsewhere, so the flattening has time to get
        // past the blank pair.
        await Task.Delay(5000);
        Assert.True(await Until(() => harness.Positions(SlaveA).Length == 0 && harness.NotificationMessages.Any(message => message.Contains("minimum equity"))));
    }

    // The master adds to its position before slave A's first copy is known: the addition joins that copy.
    [Fact]
    public async Task A_second_fill_before_the_slave_copy_is_known_joins_the_copy()
    {
        using var harness = await MirroringHarness.Start();
        Assert.True(await harness.Mirroring.TryStartProfile(harness.Profile("Adds", harness.Slave(SlaveA))));

        var positionId = harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);
        // Sends a second 1-lot buy straight through the API with PositionId set, so it adds to the
        // master's existing position rather than opening another one.
        await harness.Api.SendMessage(new ProtoOANewOrderReq { CtidTraderAccountId = Master, SymbolId = 1, OrderType = ProtoOAOrderType.Market,
            TradeSide = ProtoOATradeSide.Buy, Volume = 10_000_000, PositionId = positionId }, ProtoOAPayloadType.ProtoOaNewOrderReq, true);

        // One copy of 2 lots: the added lot joined the first copy instead of making a second
        // position.
        Single(harness, SlaveA, position => Lots(position.TradeData.Volume) == 2);
    }

    [Fact]
    public async Task A_manual_symbol_mapping_copies_only_the_mapped_symbols()
    {
        using var harness = await MirroringHarness.Start();
        var file = Path.Combine(Path.GetTempPath(), $"melveVik-mapping-{Guid.NewGuid():N}.csv");
        // One mapping, EURUSD to EURUSD at a fixed 0.2 lots, so any other symbol has no mapping
        // for slave A.
        SymbolMappingsReaderWriter.WriteSymbolMappings<CtraderSymbolMapping>(file, new ISymbolMapping[]
        {
            new CtraderSymbolMapping { MasterAccountSymbolName = "EURUSD", SlaveAccountSymbolName = "EURUSD", VolumeType = VolumeType.FixedLots, VolumeAmount = 0.2m }
        });
        // The finally removes the CSV file whether or not the asserts pass.
        try
        {
            var mapped = harness.Slave(SlaveA);
            mapped.SymbolMappingType = SymbolMappingType.Manual;
            mapped.SymbolMappingFilePath = file;
            Assert.True(await harness.Mirroring.TryStartProfile(harness.Profile("Mapped", mapped, harness.Slave(SlaveB))));

            harness.Server.OpenMarket(Master, "GBPUSD", ProtoOATradeSide.Buy, 1);
            harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);

            // Slave B copies both trades, so waiting for its two positions gives slave A's copies
            // time to land.
            Assert.True(await Until(() => harness.Positions(SlaveB).Length == 2), harness.Server.Describe(SlaveB));
            var copy = Single(harness, SlaveA, _ => true);
            // Only the EURUSD trade was copied, sized by the mapping at 0.2 lots. Symbol id 1 is
            // the id the direct EURUSD order in the second-fill test uses.
            Assert.Equal((1L, 0.2), (copy.TradeData.SymbolId, Lots(copy.TradeData.Volume)));
        }
        finally
        {
            File.Delete(file);
        }
    }

    // Slave A's mapping copies no stop loss; the open-orders sync at the next start keeps it so.
    [Fact]
    public async Task The_start_sync_amends_a_pending_copy_without_the_levels_the_slave_does_not_copy()
    {
        using var harness = await MirroringHarness.Start();
        var file = Path.Combine(Path.GetTempPath(), $"melveVik-mapping-{Guid.NewGuid():N}.csv");
        SymbolMappingsReaderWriter.WriteSymbolMappings<CtraderSymbolMapping>(file, new ISymbolMapping[]
        {
            new CtraderSymbolMapping { MasterAccountSymbolName = "EURUSD", SlaveAccountSymbolName = "EURUSD", CopyStopLoss = false }
        });
        try
        {
            var slave = harness.Slave(SlaveA);
            (slave.SymbolMappingType, slave.SymbolMappingFilePath, slave.SyncOpenOrders) = (SymbolMappingType.Manual, file, true);
            var profile = harness.Profile("NoStops", slave);
            Assert.True(await harness.Mirroring.TryStartProfile(profile));

            var orderId = harness.Server.PlacePending(Master, "EURUSD", ProtoOAOrderType.Limit, ProtoOATradeSide.Buy, 0.5, 1.07, 1.06);
            // The master order has a stop loss of 1.06, which the copy lacks.
            SingleOrder(harness, SlaveA, order => order.LimitPrice == 1.07 && !order.HasStopLoss);
            Assert.True(await harness.Mirroring.TryStopProfile(profile));

            // The order is amended while the profile is stopped, so only the start sync can carry
            // the new price to the slave.
            harness.Server.AmendPending(Master, orderId, 1.065);
            Assert.True(await harness.Mirroring.TryStartProfile(profile));
            // The sync moved the price to 1.065 and still left out the stop loss.
            Assert.False(SingleOrder(harness, SlaveA, order => order.LimitPrice == 1.065).HasStopLoss);
        }
        finally
        {
            File.Delete(file);
        }
    }

    // No profile record holds the master account owner's token: the start is refused with a message.
    [Fact]
    public async Task A_master_without_a_stored_token_keeps_the_profile_from_starting()
    {
        using var harness = await MirroringHarness.Start();
        await harness.ProfilesRepository.Remove((await harness.ProfilesRepository.GetAll()).Single(profile => profile.UserId == 7101));
        // Removal goes through the repository's write queue, so the test waits until the count
        // drops to 1 before starting.
        Assert.True(await Until(() => harness.ProfilesRepository.GetAll().Result.Count() == 1));

        Assert.False(await harness.Mirroring.TryStartProfile(harness.Profile("Tokenless", harness.Slave(SlaveA))));
        Assert.Contains(harness.NotificationMessages, message => message.Contains("master account token"));
    }

    // An account of another user, stored but never authorized on the app's API connection.
    [Fact]
    public async Task A_slave_that_is_not_connected_to_the_api_keeps_the_profile_from_starting()
    {
        using var harness = await MirroringHarness.Start();
        // A separate API connection, used only to fetch the other user's account and then closed,
        // so that account is never authorized on the harness's connection.
        var otherApi = new OpenApiService();
        await otherApi.Connect(new ApiCredentials { ClientId = "client", Secret = "secret" });
        var other = (await new TradingAccountsService(otherApi).GetAccounts(OtherAccessToken)).Single();
        otherApi.Disconnect();
        await harness.Store(AccountModel.FromAccount(other, harness.OtherUser));

        var profile = harness.Profile("Unconnected", harness.Slave(SlaveA), harness.Slave(OtherSlave));
        // This case throws InvalidOperationException instead of returning false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => harness.Mirroring.TryStartProfile(profile));
        Assert.Equal(ProfileStatus.Stopped, harness.Mirroring.GetProfileStatus(profile));
        // Only Stopped was reported, so the profile never reached Running.
        Assert.Equal(new[] { ProfileStatus.Stopped }, harness.Statuses);

        harness.Server.OpenMarket(Master, "EURUSD", ProtoOATradeSide.Buy, 1);
        await Task.Delay(1500);
        // Slave A, valid on its own, copies nothing either, since the whole profile stayed
        // stopped.
        Assert.Empty(harness.Positions(SlaveA));
    }
}
