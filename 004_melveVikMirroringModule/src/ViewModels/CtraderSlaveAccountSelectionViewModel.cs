/*
 * Lists active accounts as follower candidates for a profile passed in navigation parameters,
 * wrapping each account in a type chosen by the profile's Type. Loaded fills SlaveAccounts from
 * the repository without the leader account, then swaps in the profile's existing followers and
 * marks them selected. SlaveAccounts feeds both the filtered default view and every selection
 * publish. Each reload, removal and mass toggle edits it in place and keeps prior selections by
 * account id. Incoming events keep the list current until Unloaded unsubscribes and clears it.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using melveVik.CtraderAccountsModule.Enums;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Events;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Events;

using NetUtility;

using Prism.Commands;
using Prism.Events;

namespace melveVik.MirroringModule.ViewModels;

public class CtraderSlaveAccountSelectionViewModel : SlaveAccountSelectionViewModel
{
    /// <summary>
    /// This is the default view WPF keeps for SlaveAccounts, so the filter set here applies to
    /// controls bound to the same collection. Mass selection walks this view, so it touches only
    /// accounts that pass the search.
    /// </summary>
    private readonly ICollectionView _accountsCollectionView;
    private readonly IEntityRepository<AccountModel> _accountsRepository;
    private bool _isSelected;
    /// <summary>
    /// True while IsSelectedChanged sets many accounts at once. It disables SelectionChangedCommand
    /// so a single publish follows instead of one per account.
    /// </summary>
    private bool _isInMassSelection;
    private IProfile? _profile;
    private long? _masterAccountId;
    private IEnumerable<OrderType>? _orderTypes;
    private string? _searchText;

    public CtraderSlaveAccountSelectionViewModel(
        IEntityRepository<AccountModel> accountsRepository,
        IEventAggregator eventAggregator,
        AccountColumnsSettings columnsSettings) : base(eventAggregator, columnsSettings)
    {
        SlaveAccounts = new ObservableCollection<CtraderSlaveAccount>();
        _accountsCollectionView = CollectionViewSource.GetDefaultView(SlaveAccounts);
        _accountsCollectionView.Filter = FilterAccounts;
        // ObservesProperty re-queries CanExecute whenever IsInMassSelection changes, so
        // per-account triggers bound to this command go quiet during a mass toggle.
        SelectionChangedCommand = new DelegateCommand(SelectionChanged, () => !IsInMassSelection)
            .ObservesProperty(() => IsInMassSelection);
        _accountsRepository = accountsRepository;
    }

    public DelegateCommand SelectionChangedCommand { get; set; }

    public ObservableCollection<CtraderSlaveAccount> SlaveAccounts { get; }
    public IEnumerable<OrderType>? OrderTypes
    {
        get => _orderTypes;
        set => SetProperty(ref _orderTypes, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only a real change runs the mass toggle, so assigning the current value again alters
            // no account.
            if (SetProperty(ref _isSelected, value))
            {
                IsSelectedChanged();
            }
        }
    }

    public bool IsInMassSelection
    {
        get => _isInMassSelection;
        set => SetProperty(ref _isInMassSelection, value);
    }

    public string? SearchText
    {
        get => _searchText;
        set
        {
            // Refresh runs even when the text is unchanged, reapplying FilterAccounts to every
            // account.
            SetProperty(ref _searchText, value);
            _accountsCollectionView.Refresh();
        }
    }

    protected override async void Loaded()
    {
        // The profile is required because LoadAccounts picks the wrapper type from its Type.
        if (NavigationContext.Parameters["Profile"] is not IProfile profile)
            throw new InvalidOperationException("Profile not passed as a view parameter");
        _profile = profile;

        // The leader account id is left out of the candidates; when none is passed, every active
        // account is listed.
        _masterAccountId = NavigationContext.Parameters["ProfileMasterAccountId"] as long?;
        if (_masterAccountId is long accountId)
        {
            await LoadAccounts(accountId);
        }
        else
        {
            await LoadAccounts(Array.Empty<long>());
        }

        // Unloaded may have run while the accounts were read.
        if (_profile is null) return;

        // This runs after loading so that passed followers can replace their freshly built
        // counterparts at the same position.
        if (NavigationContext.Parameters["ProfileSlaveAccounts"] is IEnumerable<ISlaveAccount> slaveAccounts)
        {
            await SelectPassedAccounts(slaveAccounts);
        }

        // When no list is passed, every OrderType value is offered.
        OrderTypes = NavigationContext.Parameters["OrderTypes"] is IEnumerable<OrderType> orderTypes ?
                        orderTypes :
                        EnumTools.GetEnumValues<OrderType>();

        // Handlers that rebuild or edit SlaveAccounts are marshalled to the UI thread, because
        // changes to a bound ObservableCollection must happen there.
        EventAggregator.GetEvent<AccountsUpdatedEvent>().Subscribe(AccountsUpdatedEvent_Handler, ThreadOption.UIThread);
        EventAggregator.GetEvent<AccountsRemovedEvent>().Subscribe(AccountsRemovedEvent_Handler, ThreadOption.UIThread);
        EventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Subscribe(ColumnColorSettingsChangedEvent_Handler);
        EventAggregator.GetEvent<SingleAccountSelectionChangedEvent>().Subscribe(SingleAccountSelectionChangedEvent_Handler);
        EventAggregator.GetEvent<SlaveAccountSearchEvent>().Subscribe(SlaveAccountSearchEvent_Handler);
    }

    protected override void Unloaded()
    {
        base.Unloaded();

        EventAggregator.GetEvent<AccountsUpdatedEvent>().Unsubscribe(AccountsUpdatedEvent_Handler);
        EventAggregator.GetEvent<AccountsRemovedEvent>().Unsubscribe(AccountsRemovedEvent_Handler);
        EventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Unsubscribe(ColumnColorSettingsChangedEvent_Handler);
        EventAggregator.GetEvent<SingleAccountSelectionChangedEvent>().Unsubscribe(SingleAccountSelectionChangedEvent_Handler);
        EventAggregator.GetEvent<SlaveAccountSearchEvent>().Unsubscribe(SlaveAccountSearchEvent_Handler);

        // If IsSelected is true, setting it to false first deselects the visible enabled accounts
        // and publishes once, before the list is emptied.
        _profile = null;
        IsSelected = false;
        SlaveAccounts.Clear();
    }

    private async void AccountsUpdatedEvent_Handler(AccountsUpdatedEventArgs args)
    {
        // Reloads without the leader account, carrying selections over by account id.
        await LoadAccounts(_masterAccountId is long accountId ? new[] { accountId } : Array.Empty<long>());
    }

    private void AccountsRemovedEvent_Handler(IEnumerable<AccountModel> accounts)
    {
        bool shouldChangeSelection = false;

        foreach (AccountModel account in accounts)
        {
            CtraderSlaveAccount? slaveAccount = SlaveAccounts.FirstOrDefault(iAccount => iAccount.AccountId == account.Id);
            if (slaveAccount is not null)
            {
                SlaveAccounts.Remove(slaveAccount);
                if (slaveAccount.IsSelected) shouldChangeSelection = true;
            }
        }

        // Publishes only when a removed account was selected, because otherwise the selected set
        // is unchanged.
        if (shouldChangeSelection) SelectionChanged();
    }

    private async void SingleAccountSelectionChangedEvent_Handler(AccountModel account)
    {
        // Rebuilds the list without the given account. For example, account 7 disappears from the
        // candidates and its selection is lost.
        _masterAccountId = account.Id;
        await LoadAccounts(account.Id);
    }

    private void SlaveAccountSearchEvent_Handler(string text)
    {
        SearchText = text;
    }

    private bool FilterAccounts(object obj)
    {
        // A null or empty search shows every account.
        if (string.IsNullOrEmpty(SearchText)) return true;

        if (obj is not CtraderSlaveAccount account) return true;

        // A case-insensitive substring hit on any field keeps the account; for example, the text
        // "12" keeps account number 41234. Fields reached through a null Model give a null index,
        // and comparing null with zero is false, so those fields never match.
        bool isAccountIdAValidHit = account.AccountId.ToString().IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        bool isAccountNumberAValidHit = account.AccountNumber.ToString().IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        bool isBrokerNameAValidHit = account.Model?.BrokerName.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;

        bool isCategoryAValidHit = account.Model?.Categories?.Any(iCategory =>
                    iCategory.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ?? false;

        bool isDepositAssetAValidHit = account.Model?.DepositAssetModel?.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        bool isUserIdAValidHit = account.Model?.UserId.ToString().IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        bool isTypeAValidHit = account.Model?.Type.ToString().IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;

        if (!isAccountIdAValidHit && !isAccountNumberAValidHit && !isBrokerNameAValidHit &&
            !isCategoryAValidHit && !isDepositAssetAValidHit && !isUserIdAValidHit && !isTypeAValidHit) return false;

        return true;
    }

    /// <summary>
    /// Builds fresh wrappers for active accounts whose ids are not in accountIdsToRemove, with the
    /// subclass picked by the profile type. An unknown type throws when the sequence is enumerated
    /// during AddRange.
    /// </summary>
    private async Task LoadAccounts(params long[] accountIdsToRemove)
    {
        IEnumerable<CtraderSlaveAccount> accounts = await _accountsRepository.GetAll().ContinueWith(task =>
        {
            return task.Result.Where(iAccount => iAccount.IsActive && accountIdsToRemove.Contains(iAccount.Id) is false)
                              .Select<AccountModel, CtraderSlaveAccount>(iAccount =>
                              {
                                  return _profile!.Type switch
                                  {
                                      ProfileType.CtraderToCtrader => new CtraderToCtraderSlaveAccount
                                      {
                                          AccountId = iAccount.Id,
                                          AccountNumber = iAccount.Number,
                                          Model = iAccount,
                                          IsEnabled = true
                                      },
                                      ProfileType.Mt4ToCtrader => new Mt4ToCtraderSlaveAccount
                                      {
                                          AccountId = iAccount.Id,
                                          AccountNumber = iAccount.Number,
                                          Model = iAccount,
                                          IsEnabled = true
                                      },
                                      ProfileType.Mt5ToCtrader => new Mt5ToCtraderSlaveAccount()
                                      {
                                          AccountId = iAccount.Id,
                                          AccountNumber = iAccount.Number,
                                          Model = iAccount,
                                          IsEnabled = true
                                      },
                                      _ => throw new InvalidOperationException("Invalid profile type")
                                  };
                              });
        }, TaskContinuationOptions.OnlyOnRanToCompletion);

        // Unloaded may have run while the repository was read; the cleared list stays empty.
        if (_profile is null) return;

        // Old instances are kept only to copy IsSelected onto the new wrapper with the same
        // AccountId. Other per-account settings are not carried over, and selections of accounts
        // no longer listed are dropped.
        List<CtraderSlaveAccount> oldAccounts = SlaveAccounts.ToList();
        SlaveAccounts.Clear();
        SlaveAccounts.AddRange(accounts);

        foreach (CtraderSlaveAccount oldAccount in oldAccounts)
        {
            CtraderSlaveAccount? account = SlaveAccounts.FirstOrDefault(iAccount => iAccount.AccountId == oldAccount.AccountId);
            if (account is not null)
            {
                account.IsSelected = oldAccount.IsSelected;
            }
        }
    }

    private async Task SelectPassedAccounts(IEnumerable<ISlaveAccount> slaveAccounts)
    {
        foreach (var item in slaveAccounts)
        {
            if (item is CtraderSlaveAccount slaveAccount)
            {
                var account = SlaveAccounts.FirstOrDefault(iAccount => iAccount.AccountId == slaveAccount.AccountId);
                if (account is not null)
                {
                    // The passed follower takes the candidate's place and index, so its own
                    // settings survive and it picks up the repository's model.
                    slaveAccount.IsEnabled = true;
                    slaveAccount.Model = account.Model;
                    int index = SlaveAccounts.IndexOf(account);
                    SlaveAccounts.Remove(account);
                    SlaveAccounts.Insert(index, slaveAccount);
                }
                else
                {
                    // A follower with no candidate (inactive, excluded, or unknown) is appended
                    // disabled. It gets its model from the full repository list when the id is
                    // found there.
                    slaveAccount.IsEnabled = false;
                    AccountModel? passedAccount = await _accountsRepository.GetAll().ContinueWith(task =>
                        task.Result.FirstOrDefault(account => account.Id == slaveAccount.AccountId),
                        TaskContinuationOptions.OnlyOnRanToCompletion);
                    if (passedAccount != null)
                    {
                        slaveAccount.Model = passedAccount;
                    }

                    SlaveAccounts.Add(slaveAccount);
                }

                // Every passed follower ends up selected, enabled or not; no selection event is
                // published here.
                slaveAccount.IsSelected = true;
            }
        }
    }

    private void SelectionChanged()
    {
        // Publishes every selected account, including ones hidden by the search filter.
        var accounts = SlaveAccounts.Where(iAccount => iAccount.IsSelected).ToList();
        EventAggregator.GetEvent<SlaveAccountSelectionChangedEvent>().Publish(accounts);
    }

    private void IsSelectedChanged()
    {
        IsInMassSelection = true;
        try
        {
            // Only accounts passing the current search are toggled, and disabled accounts keep
            // their state.
            foreach (CtraderSlaveAccount account in _accountsCollectionView)
            {
                if (account.IsEnabled) account.IsSelected = IsSelected;
            }
        }
        finally
        {
            IsInMassSelection = false;
        }

        // Runs after IsInMassSelection is reset, publishing the whole new selection once.
        SelectionChangedCommand.Execute();
    }

    #region Overriden methods

    /// <summary>
    /// Copy options apply to every listed account, regardless of selection or search filter.
    /// </summary>
    protected override void OnReverseTradingChanged(bool value)
    {
        foreach (CtraderSlaveAccount account in SlaveAccounts)
        {
            account.ReverseTrading = value;
        }
    }

    protected override void OnSyncOpenOrdersChanged(bool value)
    {
        foreach (CtraderSlaveAccount account in SlaveAccounts)
        {
            account.SyncOpenOrders = value;
        }
    }

    protected override void OnSyncClosedOrdersChanged(bool value)
    {
        foreach (CtraderSlaveAccount account in SlaveAccounts)
        {
            account.SyncClosedOrders = value;
        }
    }

    protected override void IgnoreNewTradesChanged(bool value)
    {
        foreach (CtraderSlaveAccount account in SlaveAccounts)
        {
            account.IgnoreNewTrades = value;
        }
    }

    #endregion
}
