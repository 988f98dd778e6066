/*
 * Opens the detail screen for one account. On load it reads the stored account model from
 * navigation and fetches the matching live account from the trading accounts service by id. It
 * then navigates five child regions (info, positions, pending orders, history, transactions),
 * giving each both objects. While the screen shows an account it copies refreshed profile tokens
 * into that account's profile. The info box width is read from and saved to settings.
 */
using System.Windows;
using Prism.Events;
using Prism.Regions;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Helpers;
using OpenAPI;
using OpenAPI.Models;

namespace melveVik.CtraderAccountsModule.ViewModels;

public class AccountViewModel : ViewModelBase
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IRegionManager _regionManager;
    private readonly ITradingAccountsService _accountsService;
    private readonly AccountInfoBoxSettings _infoBoxSettings;
    private AccountModel _accountModel;
    private Account _account;
    private readonly IEntityRepository<AccountModel> _accountsRepository;

    public AccountViewModel(IEntityRepository<AccountModel> accountsRepository, IEventAggregator eventAggregator, IRegionManager regionManager, ITradingAccountsService accountsService, AccountInfoBoxSettings infoBoxSettings)
    {
        _accountsRepository = accountsRepository;
        _eventAggregator = eventAggregator;
        _regionManager = regionManager;
        _accountsService = accountsService;
        _infoBoxSettings = infoBoxSettings;
        // Subscribed in the constructor, so it lasts for this object's lifetime; the handler
        // ignores events while no account is shown.
        _eventAggregator.GetEvent<ProfileTokenUpdatedEvent>().Subscribe(ProfileTokenUpdatedEvent_Handler);
    }

    public GridLength AccountInfoBoxWidth
    {
        get => _infoBoxSettings.Width;
        set
        {
            // Every width change is written to settings at once.
            _infoBoxSettings.Width = value;
            _infoBoxSettings.Save();
        }
    }

    protected override async void Loaded()
    {
        // A missing parameter, or one of another type, leaves the screen empty.
        _accountModel = NavigationContext.Parameters["Account"] as AccountModel;

        if (_accountModel is null)
        {
            return;
        }

        // The child views are navigated only after this fetch completes, so they always receive
        // the fetched account.
        _account = await _accountsService.GetAccountModelById(_accountModel.Id);
        NavigateChildViews();
    }

    protected override void Unloaded()
    {
        _accountModel = null;
        _account = null;
    }

    private void ProfileTokenUpdatedEvent_Handler(ProfileModel profile)
    {
        if (_accountModel is null)
        {
            return;
        }

        // Only a matching profile, by ProfileModel equality, gets its token replaced.
        if (_accountModel.ProfileModel == profile)
        {
            _accountModel.ProfileModel.Token = profile.Token;
        }
    }

    private void NavigateChildViews()
    {
        // The child screens read these keys; the transactions screen, for example, reads
        // "AccountModel".
        var navigationParameters = new NavigationParameters
        {
            {
                "Account", _account
            },
            {
                "AccountModel", _accountModel
            }
        };
        
        _regionManager.RequestNavigate("CtraderAccountsModule.AccountView.AccountInfoViewRegion", "AccountInfoView", navigationParameters);
        _regionManager.RequestNavigate("CtraderAccountsModule.AccountView.AccountPositionsViewRegion", "AccountPositionsView", navigationParameters);
        _regionManager.RequestNavigate("CtraderAccountsModule.AccountView.AccountPendingOrdersViewRegion", "AccountPendingOrdersView", navigationParameters);
        _regionManager.RequestNavigate("CtraderAccountsModule.AccountView.AccountHistoryViewRegion", "AccountHistoryView", navigationParameters);
        _regionManager.RequestNavigate("CtraderAccountsModule.AccountView.AccountTransactionsViewRegion", "AccountTransactionsView", navigationParameters);
    }
}
