/*
 * Runs the two profile creator view models the way navigation would: OnNavigatedTo with a context
 * built on a real Region, then Loaded. It checks what SaveCommand writes through the shared
 * ProfileStore repository. The cTrader-to-MT4 test supplies the master account and slaves through
 * EventAggregator events and selects one symbol. It expects the master number, port, slave and
 * only the selected symbol to be stored. The MT5-to-cTrader test opens a stored profile passed as
 * the "Profile" parameter, changes its master port, and polls until the stored copy shows the new
 * port with its symbol kept.
 */
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Events;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.ViewModels;
using melveVik.Services.Data.Core;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Xunit;

namespace melveVik.Tests.Mirroring;

// The creators run as navigation would run them; valid profiles reach no dialog, so no window is needed.
[Collection(nameof(ProfileStore))]
public class ProfileCreatorTests(ProfileStore store)
{
    /// <summary>
    /// Builds a NavigationContext whose navigation service belongs to a Region named
    /// Main.ContentRegion. The region's view callback discards whatever would be shown.
    /// </summary>
    private static NavigationContext Navigation(string view, NavigationParameters parameters) =>
        new(new Region("Main.ContentRegion", new PrismContainer(), _ => { }).NavigationService, new Uri(view, UriKind.Relative), parameters);

    /// <summary>
    /// A subclass that gives the test one Open call performing the navigation and load steps in
    /// order, plus read access to Symbols.
    /// </summary>
    private sealed class CtraderToMt4Creator : CtraderToMt4ProfileCreatorViewModel
    {
        public CtraderToMt4Creator(IEntityRepository<IProfile> profiles, IEventAggregator events)
            : base(profiles, events, null, new DefaultRegionManager())
        {
        }

        public IEnumerable<ISymbol> OfferedSymbols => Symbols;

        /// <summary>
        /// Parameters are handed over through OnNavigatedTo before Loaded runs, matching the order
        /// navigation uses.
        /// </summary>
        public void Open(NavigationParameters parameters)
        {
            OnNavigatedTo(Navigation("CtraderToMt4ProfileCreatorView", parameters));
            Loaded();
        }
    }

    private sealed class Mt5ToCtraderCreator : Mt5ToCtraderProfileCreatorViewModel
    {
        public Mt5ToCtraderCreator(IEntityRepository<IProfile> profiles)
            : base(profiles, new EventAggregator(), null, new DefaultRegionManager())
        {
        }

        public void Open(NavigationParameters parameters)
        {
            OnNavigatedTo(Navigation("Mt5ToCtraderProfileCreatorView", parameters));
            Loaded();
        }
    }

    [Fact]
    public async Task The_ctrader_to_mt4_creator_saves_the_chosen_master_slaves_and_symbols()
    {
        var events = new EventAggregator();
        var creator = new CtraderToMt4Creator(store.Profiles, events);
        creator.Open(new NavigationParameters());

        // The symbol selected below is looked up among this account's symbols, so the account has
        // to be published first.
        events.GetEvent<SingleAccountSelectionChangedEvent>().Publish(new AccountModel
        {
            Id = 7, Number = 1007, Assets = new(),
            Symbols = new() { new SymbolModel { Id = 1, Name = "EURUSD" }, new SymbolModel { Id = 2, Name = "XAUUSD" } }
        });
        creator.OfferedSymbols.Single(symbol => symbol.Name == "XAUUSD").IsSelected = true;
        events.GetEvent<SlaveAccountSelectionChangedEvent>().Publish(new ISlaveAccount[] { new CtraderToMt4SlaveAccount { AccountNumber = 5001, Broker = "Demo" } });
        var profile = (CtraderToMt4Profile)creator.Profile;
        profile.Name = "Gold";
        profile.Port = 9050;
        creator.SaveCommand.Execute();

        var saved = Assert.IsType<CtraderToMt4Profile>(await store.ReadUntil("Gold", stored => stored != null));
        // The stored master AccountNumber 1007 comes from the published AccountModel's Number, not
        // from its Id 7.
        Assert.Equal(("Gold", 9050, 1007L), (saved.Name, saved.Port, saved.RelationalMasterAccount!.AccountNumber));
        Assert.Equal(5001, ((CtraderToMt4SlaveAccount)Assert.Single(saved.SlaveAccounts!)).AccountNumber);
        Assert.Equal("XAUUSD", Assert.Single(saved.Symbols!, symbol => symbol.IsSelected).Name);
    }

    [Fact]
    public async Task The_mt5_to_ctrader_creator_replaces_a_modified_profile()
    {
        var stored = new Mt5ToCtraderProfile { Name = "Oslo" };
        stored.Symbols!.Add(new Mt5ToCtraderSymbol { Name = "EURUSD", IsSelected = true });
        await store.Profiles.Add(stored);
        // The creator opens the copy the repository returns, not the object that was just added.
        var listed = await store.ReadUntil("Oslo", profile => profile != null);

        var creator = new Mt5ToCtraderCreator(store.Profiles);
        creator.Open(new NavigationParameters { { "Profile", listed } });
        ((Mt5ToCtraderProfile)creator.Profile).RelationalMasterAccount!.Port = 12345;
        creator.SaveCommand.Execute();

        // The predicate waits for the new port, because an earlier read can still return the
        // unmodified profile.
        var saved = Assert.IsType<Mt5ToCtraderProfile>(await store.ReadUntil("Oslo", profile => profile is Mt5ToCtraderProfile { RelationalMasterAccount.Port: 12345 }));
        Assert.Equal(12345, saved.RelationalMasterAccount!.Port);
        // The edit leaves the symbol list with its single entry.
        Assert.Equal("EURUSD", Assert.Single(saved.Symbols!).Name);
    }
}
