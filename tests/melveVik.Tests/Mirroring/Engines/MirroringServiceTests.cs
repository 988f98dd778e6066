/*
 * Checks MirroringService's bookkeeping of running engines by reading its private _engines list
 * through reflection. One test starts the same profile twice at once and expects exactly one start
 * to succeed and one engine to be listed. The other starts an MT4-master profile against a local
 * Terminal, publishes AccountsRemovedEvent for the profile's only slave, and then polls until the
 * running engine's profile has no slave accounts left.
 */
using System.Reflection;
using melveVik.CtraderAccountsModule.Events;
using melveVik.MirroringModule.Engines;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.Services;
using melveVik.MirroringModule.SlaveAccounts;
using MetaTraderTerminal;
using Xunit;
using static melveVik.Tests.Mirroring.Engines.MirroringHarness;

namespace melveVik.Tests.Mirroring.Engines;

// MirroringService's own bookkeeping of the engines it runs.
[Collection(nameof(MirroringHarness))]
public class MirroringServiceTests
{
    /// <summary>
    /// GetField returns null if the private field is renamed, so these casts would throw here
    /// instead of failing an assertion.
    /// </summary>
    private static IList<IEngine> Engines(MirroringHarness harness) =>
        (IList<IEngine>)typeof(MirroringService).GetField("_engines", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(harness.Mirroring)!;

    [Fact]
    public async Task A_profile_started_twice_at_once_runs_one_engine()
    {
        using var harness = await MirroringHarness.Start();
        var profile = harness.Profile("Twice", harness.Slave(SlaveA));

        // Task.WhenAll keeps the order of its arguments, so the expected array says the first call
        // returned true and the second, made while the first was in flight, returned false.
        Assert.Equal(new[] { true, false }, await Task.WhenAll(harness.Mirroring.TryStartProfile(profile), harness.Mirroring.TryStartProfile(profile)));
        Assert.Single(Engines(harness));
    }

    [Fact]
    public async Task A_removed_slave_account_leaves_a_running_MetaTrader_master_profile()
    {
        // Disposed after the harness, so the service stops the engine before the EA goes away.
        using var master = new Terminal(new TerminalSeed { Platform = "mt4", Role = "master", Port = 0 });
        using var harness = await MirroringHarness.Start();
        master.Start();
        Assert.True(await harness.Mirroring.TryStartProfile(new Mt4ToCtraderProfile
        {
            Name = "Mt4 master", RelationalMasterAccount = new Mt4ToCtraderMasterAccount { Port = master.Port },
            RelationalSlaveAccounts = new() { new Mt4ToCtraderSlaveAccount { AccountId = SlaveA, AccountNumber = harness.Account(SlaveA).Number } }
        }));

        harness.Events.GetEvent<AccountsRemovedEvent>().Publish(new[] { harness.Account(SlaveA) });
        // Until polls the condition, so the removal may take effect after Publish returns. Single
        // also requires the engine to still be listed rather than stopped.
        Assert.True(await Until(() => Engines(harness).Single().Profile.SlaveAccounts.Count == 0));
    }
}
