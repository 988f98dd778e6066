/*
 * Drives the accounts module end to end against the broker server. Each test builds an
 * AccountsHarness and makes data through the Open API client or the server's own calls. It then
 * acts through a view model, service or repository, and polls with ReadAccountsUntil or Until,
 * because stored writes and server messages arrive later. The nested view-model subclasses add
 * Open, which hands OnNavigatedTo a context from AccountsHarness.Navigation and then calls Loaded.
 * ChildView is registered in place of the account screen's child views to capture what they
 * receive. AccountModelsTests and ApiConfigurationTests need no server.
 */
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Factories;
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Services;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.CtraderAccountsModule.ViewModels;
using melveVik.SharedModule.Adapters;
using NetUtility;
using OpenAPI.Models;
using OpenAPI.Net;
using OpenAPI.Net.Auth;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Xunit;

namespace melveVik.Tests.Accounts;

// The open API address is process-wide, so the tests that start a broker server run alone.
// Paths that show a dialog or build a collection view need WPF and are not run here.
[CollectionDefinition(nameof(AccountsJobsTests), DisableParallelization = true)]
public class AccountsJobsCollection
{
}

[Collection(nameof(AccountsJobsTests))]
public class AccountsJobsTests
{
    private sealed class AccountInfo : AccountInfoViewModel
    {
        public AccountInfo(AccountsHarness harness) : base(harness.RegionManager, harness.AccountsRepository)
        {
        }

        public void Open(NavigationParameters parameters)
        {
            OnNavigatedTo(AccountsHarness.Navigation("AccountInfoView", parameters));
            Loaded();
        }
    }

    private sealed class Categories : CategoryViewModel
    {
        public Categories(AccountsHarness harness)
            : base(harness.AccountsRepository, harness.CategoriesRepository, harness.Events, new CustomDialogCoordinator())
        {
        }

        public void Open(NavigationParameters parameters)
        {
            OnNavigatedTo(AccountsHarness.Navigation("CategoryView", parameters));
            Loaded();
        }
    }

    private sealed class Account : AccountViewModel
    {
        public Account(AccountsHarness harness)
            : base(harness.AccountsRepository, harness.Events, harness.RegionManager, harness.TradingAccounts, null)
        {
        }

        public void Open(NavigationParameters parameters)
        {
            OnNavigatedTo(AccountsHarness.Navigation("AccountView", parameters));
            Loaded();
        }
    }

    private sealed class MultiAccountSelection : MultiAccountSelectionViewModel
    {
        public MultiAccountSelection(AccountsHarness harness) : base(harness.AccountsRepository, harness.Events, null)
        {
        }

        public void Open(NavigationParameters parameters)
        {
            OnNavigatedTo(AccountsHarness.Navigation("MultiAccountSelectionView", parameters));
            Loaded();
        }
    }

    // A child view of the account screen; it keeps the navigation it received.
    private sealed class ChildView : INavigationAware
    {
        public NavigationContext Context { get; private set; }

        public void OnNavigatedTo(NavigationContext navigationContext) => Context = navigationContext;

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }

    [Fact]
    public async Task Accounts_of_an_auth_code_are_authorized_and_a_stored_account_the_token_no_longer_grants_turns_inactive()
    {
        using var harness = new AccountsHarness();
        // 5999 is not among the accounts the seeded token grants, so ChangeAccountsStatus must
        // deactivate it. 5001 is granted but stored inactive, so it must turn active.
        var gone = new AccountModel { Id = 5999, UserId = AccountsHarness.UserId, IsActive = true, ProfileModel = AccountsHarness.Profile, Assets = new() };
        var kept = new AccountModel { Id = AccountsHarness.LiveAccountId, UserId = AccountsHarness.UserId, IsActive = false, ProfileModel = AccountsHarness.Profile, Assets = new() };
        await harness.ProfilesRepository.AddOrUpdate(AccountsHarness.Profile);
        await harness.AccountsRepository.AddOrUpdate(gone, kept);
        // Both writes must be visible before the GetAll below, or stored would miss one of them.
        await harness.ReadAccountsUntil(accounts => accounts.Length == 2);
        // A random folder name keeps this test's app data apart, and the last line deletes the
        // folder.
        var appData = new AppData("melveVik-tests", Guid.NewGuid().ToString("N"));
        harness.Container.RegisterInstance(appData);
        // The container builds the view model after the AppData instance is registered with it.
        var adder = harness.Container.Resolve<AddAccountsWithAuthCodeViewModel>();

        // The token from the auth code feeds GetProfile and GetAccounts. ChangeAccountsStatus then
        // compares the stored list with the authorized one.
        var token = await TokenFactory.GetToken(AccountsHarness.AuthCode, new App("client", "secret", "http://localhost/"), "https://openapi.ctrader.com/apps/");
        await harness.Api.Connect(new ApiCredentials { ClientId = "client", Secret = "secret" });
        var profile = await harness.Api.GetProfile(token.AccessToken);
        var authorized = (await harness.TradingAccounts.GetAccounts(token.AccessToken))
            .Select(account => AccountModel.FromAccount(account, AccountsHarness.Profile)).ToArray();
        var stored = (await harness.AccountsRepository.GetAll()).ToArray();
        await adder.ChangeAccountsStatus(stored, authorized);

        var accounts = await harness.ReadAccountsUntil(all =>
            all.Any(account => account.Id == 5999 && !account.IsActive) && all.Any(account => account.Id == AccountsHarness.LiveAccountId && account.IsActive));
        Assert.Equal(AccountsHarness.UserId, profile.UserId);
        // Order() sorts the ids, so the check does not depend on the order the server returns
        // accounts in.
        Assert.Equal(new long[] { 5001, 5002 }, authorized.Select(account => account.Id).Order());
        Assert.False(accounts.Single(account => account.Id == 5999).IsActive);
        Assert.True(accounts.Single(account => account.Id == AccountsHarness.LiveAccountId).IsActive);
        Directory.Delete(appData.DirectoryPath, true);
    }

    [Fact]
    public async Task Stored_accounts_list_with_their_profile_and_categories_and_a_removed_one_no_longer_lists()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        var category = new CategoryModel { Id = 1, Name = "Scalping" };
        await harness.ProfilesRepository.AddOrUpdate(AccountsHarness.Profile);
        await harness.CategoriesRepository.AddOrUpdate(category);
        // The category is attached to the first account before saving, so the read must bring it
        // back by name.
        accounts[0].Categories.Add(category);
        await harness.AccountsRepository.AddOrUpdate(accounts);

        var listed = await harness.ReadAccountsUntil(all => all.Length == 2);
        Assert.Equal("Scalping", listed.Single(account => account.Id == accounts[0].Id).Categories.Single().Name);
        // listed[0] is whichever account GetAll returns first. Both share the profile and the
        // single seeded symbol, so either passes.
        Assert.Equal("refresh-token-1", listed[0].ProfileModel.Token.RefreshToken);
        Assert.Equal("EURUSD", listed[0].Symbols.Single().Name);

        // Removing 5001 must leave only the demo account 5002.
        await harness.AccountsRepository.Remove(accounts[0]);
        listed = await harness.ReadAccountsUntil(all => all.Length == 1);
        Assert.Equal(AccountsHarness.DemoAccountId, listed.Single().Id);
    }

    [Fact]
    public async Task Opening_an_account_fetches_it_and_navigates_its_five_child_views()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        var views = new Dictionary<string, ChildView>();
        foreach (var name in new[] { "AccountInfo", "AccountPositions", "AccountPendingOrders", "AccountHistory", "AccountTransactions" })
        {
            // ChildView is registered under each child view's name. Each region's setter records
            // the view it receives under the short name, so navigating all five regions fills the
            // dictionary.
            harness.Container.Register(typeof(object), typeof(ChildView), name + "View");
            harness.RegionManager.Regions.Add(new Region($"CtraderAccountsModule.AccountView.{name}ViewRegion", harness.Container,
                view => views[name] = (ChildView)view));
        }

        // The AccountModel goes in under the key Account. Each child view must then receive the
        // fetched OpenAPI account under Account and this same model under AccountModel.
        new Account(harness).Open(new NavigationParameters { { "Account", accounts[0] } });

        // Navigation finishes later, so the test waits until all five regions are filled.
        Assert.True(await AccountsHarness.Until(() => views.Count == 5));
        Assert.All(views.Values, view =>
        {
            // The full name is needed because the nested class Account hides
            // OpenAPI.Models.Account here.
            Assert.Equal(accounts[0].Id, ((OpenAPI.Models.Account)view.Context.Parameters["Account"]).Id);
            Assert.Same(accounts[0], view.Context.Parameters["AccountModel"]);
        });
    }

    [Fact]
    public async Task The_alias_entered_on_the_account_info_is_saved()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        await harness.AccountsRepository.AddOrUpdate(accounts);
        var info = new AccountInfo(harness);
        // accounts[1] is the demo account 5002, passed under the key AccountModel; the alias must
        // end up on it.
        info.Open(new NavigationParameters { { "AccountModel", accounts[1] } });

        info.Account.Alias = "demo copy";
        info.SaveAliasCommand.Execute();

        // The save is queued, so the test polls until some stored account carries the alias, then
        // checks that it is the demo one.
        var stored = await harness.ReadAccountsUntil(all => all.Any(account => account.Alias == "demo copy"));
        Assert.Equal(AccountsHarness.DemoAccountId, stored.Single(account => account.Alias == "demo copy").Id);
    }

    [Fact]
    public async Task A_category_is_added_and_ticking_it_tags_and_saves_the_account()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        await harness.ProfilesRepository.AddOrUpdate(AccountsHarness.Profile);
        await harness.AccountsRepository.AddOrUpdate(accounts);
        var categories = new Categories(harness);
        categories.Open(new NavigationParameters { { "Account", accounts[0] } });
        // Categories stays null until loading finishes, so no command runs before it is set.
        Assert.True(await AccountsHarness.Until(() => categories.Categories != null));

        categories.CategoryName = "Swing";
        categories.AddCategoryCommand.Execute();
        Assert.True(await AccountsHarness.Until(() => categories.Categories.Count == 1));
        var swing = categories.Categories.Single();
        // The item is ticked first and then passed to CategorySelectionChangedCommand. That tags
        // accounts[0], the account given on Open, and stores it.
        swing.IsSelected = true;
        categories.CategorySelectionChangedCommand.Execute(swing);

        var stored = await harness.ReadAccountsUntil(all => all.Any(account => account.Categories.Count == 1));
        Assert.Equal("Swing", stored.Single(account => account.Id == accounts[0].Id).Categories.Single().Name);
        // The category itself must be stored too, and SelectedCategoryNames must list the ticked
        // one.
        Assert.Equal("Swing", (await harness.CategoriesRepository.GetAll()).Single().Name);
        Assert.Equal("Swing", categories.SelectedCategoryNames);
    }

    [Fact]
    public async Task Categories_added_one_after_another_keep_distinct_positive_ids()
    {
        using var harness = new AccountsHarness();
        var categories = new Categories(harness);
        // No Account parameter is passed, so categories are added without tagging any account.
        categories.Open(new NavigationParameters());
        Assert.True(await AccountsHarness.Until(() => categories.Categories != null));

        for (var i = 1; i <= 32; i++)
        {
            categories.CategoryName = "Category " + i;
            categories.AddCategoryCommand.Execute();
            // Each add is awaited until the list grows to i, so no add starts before the previous
            // one shows in the list.
            Assert.True(await AccountsHarness.Until(() => categories.Categories.Count == i));
        }

        // Every id must be above zero, and all 32 must differ.
        Assert.All(categories.Categories, category => Assert.True(category.Id > 0));
        Assert.Equal(32, categories.Categories.Select(category => category.Id).Distinct().Count());
    }

    [Fact]
    public async Task The_account_pickers_offer_active_accounts_and_symbols_and_publish_the_choice()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        // The demo account is stored inactive, so the multi picker must list only 5001.
        accounts[1].IsActive = false;
        await harness.AccountsRepository.AddOrUpdate(accounts);
        await harness.ReadAccountsUntil(all => all.Length == 2);
        List<AccountModel> multiChoice = null;
        AccountModel singleChoice = null;
        List<SymbolModel> symbolChoice = null;
        // Prism delivers these subscriptions on the publisher thread by default, so each choice is
        // set during the command that publishes it.
        harness.Events.GetEvent<MultiAccountSelectionChangedEvent>().Subscribe(choice => multiChoice = choice);
        harness.Events.GetEvent<SingleAccountSelectionChangedEvent>().Subscribe(choice => singleChoice = choice);
        harness.Events.GetEvent<SymbolSelectionChangedEvent>().Subscribe(choice => symbolChoice = choice);

        var multi = new MultiAccountSelection(harness);
        // 5001 is passed as already selected, so the one listed account must come up ticked.
        multi.Open(new NavigationParameters { { "SelectedAccountIds", new[] { AccountsHarness.LiveAccountId } } });
        Assert.True(await AccountsHarness.Until(() => multi.Accounts.Count == 1));
        Assert.True(multi.Accounts.Single().IsSelected);
        multi.SelectionChangedCommand.Execute();

        // The single picker gets its selection directly, and its command must publish that same
        // object.
        var single = new SingleAccountSelectionViewModel(harness.AccountsRepository, harness.Events, null) { SelectedAccount = accounts[0] };
        single.AccountsSelectionChangedCommand.Execute();

        var symbols = new SymbolSelectionViewModel(harness.AccountsRepository, harness.Events);
        harness.Events.GetEvent<SymbolSelectionAccountChangedEvent>().Publish(accounts[0]);
        // The wait needs the symbols of accounts[0] loaded and a first
        // SymbolSelectionChangedEvent, which arrives before SelectionChangedCommand runs. The
        // final assertion checks the one published after EURUSD is ticked.
        Assert.True(await AccountsHarness.Until(() => symbols.Symbols.Count == 1 && symbolChoice != null));
        symbols.Symbols.Single().IsSelected = true;
        symbols.SelectionChangedCommand.Execute();

        Assert.Equal(AccountsHarness.LiveAccountId, multiChoice.Single().Id);
        Assert.Same(accounts[0], singleChoice);
        Assert.Equal("EURUSD", symbolChoice.Single().Name);
    }

    [Fact]
    public async Task Open_positions_list_with_their_symbol_and_a_close_request_of_their_volume_closes_them()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        var updates = 0;
        // The handler may run on another thread, so the counter is raised with Interlocked. A
        // count above zero shows the client saw an order update.
        harness.TradingAccounts.AccountOrdersUpdated += _ => Interlocked.Increment(ref updates);
        // Opens a 0.5-lot buy on the live account from the server side, not through the client.
        harness.Server.OpenMarket(AccountsHarness.LiveAccountId, "EURUSD", ProtoOATradeSide.Buy, 0.5);
        Assert.True(await AccountsHarness.Until(() => updates > 0));

        var account = await harness.TradingAccounts.GetAccountModelById(AccountsHarness.LiveAccountId);
        // The symbol is taken from the stored model's list by the position's SymbolId.
        var position = account.GetPositions().Select(order => PositionFactory.GetPositionModel(order, accounts[0].Symbols.Single(symbol => symbol.Id == order.TradeData.SymbolId))).Single();
        Assert.Equal(0.5m, position.VolumeInLots);
        Assert.Equal("EURUSD", position.Symbol.Name);

        // Closing the position's full TradeData.Volume must remove it. The test checks both the
        // client's account model and the server.
        var request = new ProtoOAClosePositionReq { CtidTraderAccountId = account.Id, PositionId = position.Id, Volume = position.TradeData.Volume };
        await harness.Api.SendMessage(request, request.PayloadType, account.IsLive);

        Assert.True(await AccountsHarness.Until(() => !account.GetPositions().Any()));
        Assert.Empty(harness.Server.GetPositions(AccountsHarness.LiveAccountId));
    }

    [Fact]
    public async Task A_pending_order_is_updated_in_place_and_cancelled()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        var orderId = harness.Server.PlacePending(AccountsHarness.DemoAccountId, "EURUSD", ProtoOAOrderType.Limit, ProtoOATradeSide.Buy, 1, 1.05);
        var account = await harness.TradingAccounts.GetAccountModelById(AccountsHarness.DemoAccountId, false, true);
        // Listed rebuilds the model from the account's current orders on each call and gives null
        // once there are none.
        PendingOrderModel Listed() => account.GetOrders().Select(order => PendingOrderFactory.GetPendingOrderModel(order, accounts[1].Symbols.Single())).SingleOrDefault();
        var shown = Listed();
        Assert.Equal(orderId, shown.Id);

        harness.Server.AmendPending(AccountsHarness.DemoAccountId, orderId, 1.04, 2);
        Assert.True(await AccountsHarness.Until(() => Listed()?.Price == 1.04));
        // shown was built before the amend. Update must copy the new price and volume into it in
        // place.
        shown.Update(Listed());
        Assert.Equal(1.04, shown.Price);
        Assert.Equal(2m, shown.VolumeInLots);

        // After cancelling, the test waits until the order is gone from the client's account
        // model.
        await harness.Api.CancelOrder(shown.Id, account.Id, account.IsLive);
        Assert.True(await AccountsHarness.Until(() => Listed() == null));
    }

    [Fact]
    public async Task History_of_a_date_range_lists_the_closing_deals()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        // before is a minute in the past, so the position's deals fall in the first range. The
        // second range ends at before and must be empty.
        var before = DateTimeOffset.UtcNow.AddMinutes(-1);
        var positionId = harness.Server.OpenMarket(AccountsHarness.LiveAccountId, "EURUSD", ProtoOATradeSide.Sell, 1.5);
        // Closing a 1.5-lot sell gives a closing deal on the buy side, which the assertions
        // expect.
        harness.Server.ClosePosition(AccountsHarness.LiveAccountId, positionId);

        HistoricalTradeModel[] Trades(IEnumerable<ProtoOADeal> deals) => deals
            .Select(deal => HistoricalTradeFactory.GetHistoricalTrade(deal, accounts[0].Symbols.Single(symbol => symbol.Id == deal.SymbolId), accounts[0]))
            .Where(trade => trade.IsClosing || trade.ClosedVolume != decimal.Zero).ToArray();
        var trades = Trades(await harness.Api.GetDeals(AccountsHarness.LiveAccountId, true, before, DateTime.Now.AddMinutes(1)));
        var earlier = Trades(await harness.Api.GetDeals(AccountsHarness.LiveAccountId, true, before.AddDays(-2), before));

        var trade = Assert.Single(trades);
        Assert.Equal(positionId, trade.PositionId);
        Assert.Equal(1.5m, trade.ClosedVolume);
        Assert.Equal(ProtoOATradeSide.Buy, trade.TradeSide);
        Assert.Empty(earlier);
    }

    [Fact]
    public async Task Cash_flow_lists_the_deposit_and_is_kept_on_the_stored_account()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        // accounts[1] is the demo account 5002.
        var account = accounts[1];

        // The range starts a day before registration, so anything from registration on is
        // included.
        var transactions = (await harness.Api.GetCashFlowHistory(account.Id, account.IsLive, account.RegistrationTime.AddDays(-1), DateTime.Now))
            .Select(item => TransactionFactory.GetTransaction(item, account)).ToArray();
        account.Transactions.AddRange(transactions);
        await harness.AccountsRepository.AddOrUpdate(account);

        var deposit = Assert.Single(transactions);
        Assert.Equal(5_000_000, deposit.Delta);
        // Only this account was saved, so one stored account is expected, carrying the transaction
        // with the deposit's id.
        var stored = await harness.ReadAccountsUntil(all => all.Length == 1);
        Assert.Equal(deposit.Id, stored.Single().Transactions.Single().Id);
    }

    [Fact]
    public async Task The_accounts_updated_service_disables_the_accounts_an_update_names()
    {
        using var harness = new AccountsHarness();
        var accounts = await harness.ConnectAndGetAccounts();
        await harness.AccountsRepository.AddOrUpdate(accounts);
        await harness.ReadAccountsUntil(all => all.Length == 2);
        // The service comes from the container, where Module.RegisterTypes put it, and is started
        // before the event is published.
        harness.ServiceManager.RegisterService(harness.Container.Resolve<AccountsUpdatedService>());
        await harness.ServiceManager.StartServices();

        // The event names only the demo account, which must turn inactive while 5001 stays active.
        harness.Events.GetEvent<AccountsUpdatedEvent>().Publish(
            new AccountsUpdatedEventArgs(AccountsHarness.UserId, "Token update failed", new[] { AccountsHarness.DemoAccountId }, true));

        var stored = await harness.ReadAccountsUntil(all => all.Any(account => !account.IsActive));
        Assert.False(stored.Single(account => account.Id == AccountsHarness.DemoAccountId).IsActive);
        Assert.True(stored.Single(account => account.Id == AccountsHarness.LiveAccountId).IsActive);
        await harness.ServiceManager.StopServices();
    }
}

public class AccountModelsTests
{
    [Fact]
    public void Models_equal_under_Equals_find_each_other_in_a_hash_set_and_an_unset_token_compares_unequal()
    {
        // A HashSet finds each item only if GetHashCode agrees with Equals. So Name must count
        // regardless of case for assets and brokers, and an unset Name must not split symbols.
        Assert.Equal(new[] { true, true, true }, new[]
        {
            new HashSet<AssetModel> { new() { Id = 2, TradingAccountId = 5001, Name = "USD" } }.Contains(new AssetModel { Id = 2, TradingAccountId = 5001, Name = "usd" }),
            new HashSet<SymbolModel> { new() { Id = 1, TradingAccountId = 5001, Name = "EURUSD" } }.Contains(new SymbolModel { Id = 1, TradingAccountId = 5001 }),
            new HashSet<BrokerModel> { new() { Name = "Loopback Broker" } }.Contains(new BrokerModel { Name = "loopback broker" })
        });
        // A default TokenModel must not equal one that has an access token.
        Assert.False(new TokenModel().Equals(new TokenModel { AccessToken = AccountsHarness.AccessToken }));
    }
}

public class ApiConfigurationTests
{
    [Fact]
    public void Saved_credentials_are_written_to_the_data_folder_and_announced_for_the_reconnect()
    {
        var appData = new AppData("melveVik-tests", Guid.NewGuid().ToString("N"));
        try
        {
            var events = new EventAggregator();
            ApiCredentialsModel announced = null;
            events.GetEvent<ApiCredentialsUpdatedEvent>().Subscribe(model => announced = model);
            var configuration = new ApiConfigurationViewModel(events, appData, new ApiSettings());
            // With empty credentials, SaveCommand starts disabled.
            Assert.False(configuration.SaveCommand.CanExecute());

            // The client id is entered with spaces inside and around it. Because the stored value
            // is clientid, all whitespace is removed, not only trimmed.
            configuration.Model.ClientId = " client id ";
            configuration.Model.Secret = "secret";
            configuration.TextChangedCommand.Execute();
            configuration.SaveCommand.Execute();

            // The file is read back through ApiCredentialsFactory, from the data-folder path that
            // ApiSettings names.
            var stored = ApiCredentialsFactory.GetApiCredentials(appData.GetPath(new ApiSettings().CredentialsFileName));
            Assert.True(stored.IsConfigured);
            Assert.Equal("clientid", stored.ClientId);
            Assert.Equal(configuration.Model.RedirectUri, stored.RedirectUri);
            // The announced model is the view model's own Model object, not a copy.
            Assert.Same(configuration.Model, announced);
            // After a save, SaveCommand is disabled again.
            Assert.False(configuration.SaveCommand.CanExecute());
        }
        finally
        {
            // The finally block deletes the random data folder even when an assertion fails.
            Directory.Delete(appData.DirectoryPath, true);
        }
    }
}
