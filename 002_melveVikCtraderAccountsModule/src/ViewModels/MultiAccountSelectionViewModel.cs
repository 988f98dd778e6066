/*
 * Keeps the active accounts as checkable rows and publishes the checked ones as a list of
 * AccountModel whenever the selection changes. Loading reads all accounts from the repository and
 * keeps the active ones. Checks are restored either from the previous rows or from ids passed in
 * navigation. A header checkbox, IsSelected, sets every row at once, while IsInMassSelection holds
 * back per-row publication so that one event goes out at the end. Update events reload the list,
 * and removal events drop rows and republish only when a checked row disappeared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Events;
using melveVik.SharedModule.Helpers;
using NetUtility;
using Prism.Commands;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.ViewModels;

public class MultiAccountSelectionViewModel : ViewModelBase
{
    #region Fields
    private readonly IEntityRepository<AccountModel> _accountsRepository;
    private readonly IEventAggregator _eventAggregator;
    #endregion

    #region Constructor
    public MultiAccountSelectionViewModel(IEntityRepository<AccountModel> accountsRepository, IEventAggregator eventAggregator, AccountColumnsSettings columnsSettings)
    {
        _accountsRepository = accountsRepository;

        _eventAggregator = eventAggregator;

        ColumnsSettings = columnsSettings;

        Accounts = new ObservableCollection<AccountSelectionModel>();

        // CanExecute is false while IsInMassSelection is true, and ObservesProperty re-queries it
        // whenever that flag changes, so the command cannot publish during a select-all sweep.
        SelectionChangedCommand = new DelegateCommand(SelectionChanged_Handler, () => !IsInMassSelection)
            .ObservesProperty(() => IsInMassSelection);
        IsSelectedChangedCommand = new DelegateCommand(IsSelectedChanged_Handler);

        // The update and removal handlers run on the UI thread because they modify Accounts, which
        // is exposed for binding.
        _eventAggregator.GetEvent<AccountsUpdatedEvent>().Subscribe(AccountsUpdatedEvent_Handler, ThreadOption.UIThread);
        _eventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Subscribe(ColumnColorSettingsChangedEvent_Handler);
        _eventAggregator.GetEvent<AccountsRemovedEvent>().Subscribe(AccountsRemovedEvent_Handler, ThreadOption.UIThread);
    }
    #endregion

    #region Properties
    public DelegateCommand IsSelectedChangedCommand { get; set; }
    public DelegateCommand SelectionChangedCommand { get; set; }
    #endregion

    #region Bindings
    #region Collections
    private ObservableCollection<AccountSelectionModel> _accounts;
    public ObservableCollection<AccountSelectionModel> Accounts
    {
        get => _accounts;
        set => SetProperty(ref _accounts, value);
    }
    #endregion
    #region Settings
    public AccountColumnsSettings ColumnsSettings { get; }
    #endregion

    #region Values
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    private bool _isInMassSelection;
    public bool IsInMassSelection
    {
        get => _isInMassSelection;
        set => SetProperty(ref _isInMassSelection, value);
    }
    #endregion
    #endregion

    #region BaseMethods
    /// <summary>
    /// Accounts is cleared before loading, so the carry-over loop in LoadAccounts finds no old rows
    /// here. A fresh navigation starts with nothing checked except the ids passed as
    /// SelectedAccountIds.
    /// </summary>
    protected override async void Loaded()
    {
        IsSelected = false;
        Accounts.Clear();
        await LoadAccounts();

        if (NavigationContext.Parameters["SelectedAccountIds"] != null)
        {
            SelectPassedAccounts();
        }
    }
    #endregion

    #region Methods
    private async Task LoadAccounts()
    {
        // OnlyOnRanToCompletion cancels the continuation if GetAll faults or is cancelled, so
        // awaiting it then throws TaskCanceledException instead of yielding a list.
        IEnumerable<AccountSelectionModel> lAccounts = await _accountsRepository.GetAll().ContinueWith(task =>
            task.Result.Where(iAccount => iAccount.IsActive).Select(iAccount => iAccount.Converter<AccountSelectionModel>()), TaskContinuationOptions.OnlyOnRanToCompletion);

        // The previous rows are kept so their check state can be copied onto new rows that compare
        // equal with ==. Old rows with no match are dropped.
        List<AccountSelectionModel> lOldAccounts = Accounts.ToList();
        Accounts.Clear();
        Accounts.AddRange(lAccounts);

        foreach (AccountSelectionModel lOldAccount in lOldAccounts)
        {
            AccountSelectionModel? lNewAccount = Accounts.FirstOrDefault(iAccount => iAccount == lOldAccount);

            if (lNewAccount != null)
            {
                lNewAccount.IsSelected = lOldAccount.IsSelected;
            }
        }
    }
    /// <summary>
    /// Publishes every checked row, not only the changed ones, and an empty list when nothing is
    /// checked. Cast requires each row to be an AccountModel.
    /// </summary>
    private void SelectionChanged_Handler()
    {
        List<AccountModel> lAccounts = Accounts.Where(iAccount => iAccount.IsSelected).Cast<AccountModel>().ToList();
        _eventAggregator.GetEvent<MultiAccountSelectionChangedEvent>().Publish(lAccounts);
    }
    #endregion

    #region EventsHandlers
    private void AccountsUpdatedEvent_Handler(AccountsUpdatedEventArgs args)
    {
        LoadAccounts();
    }
    private void ColumnColorSettingsChangedEvent_Handler(Type settingsType)
    {
        if (settingsType == typeof(AccountColumnsSettings))
        {
            ColumnsSettings.Reload();
            RaisePropertyChanged("ColumnsSettings");
        }
    }
    /// <summary>
    /// Copies the header IsSelected onto every row. Example: with three rows and IsSelected true,
    /// all three become checked while the command is blocked, and the single Execute after the flag
    /// is cleared publishes those three accounts.
    /// </summary>
    private void IsSelectedChanged_Handler()
    {
        IsInMassSelection = true;

        foreach (AccountSelectionModel account in Accounts)
        {
            account.IsSelected = IsSelected;
        }

        IsInMassSelection = false;
        SelectionChangedCommand.Execute();
    }
    /// <summary>
    /// Ids must arrive as an IEnumerable&lt;long&gt;; any other parameter type is ignored, and ids
    /// with no matching row are skipped. Rows are only checked here, nothing is published.
    /// </summary>
    private void SelectPassedAccounts()
    {
        object lSelectedAccountIds = NavigationContext.Parameters["SelectedAccountIds"];

        if (lSelectedAccountIds != null)
        {
            IEnumerable<long>? lSelectedAccountIdsList = lSelectedAccountIds as IEnumerable<long>;

            if (lSelectedAccountIdsList != null)
            {
                foreach (long lAccountId in lSelectedAccountIdsList)
                {
                    AccountSelectionModel? lAccount = Accounts.FirstOrDefault(iAccount => iAccount.Id == lAccountId);

                    if (lAccount != null)
                    {
                        lAccount.IsSelected = true;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Rows are matched by Id. An event goes out only if a removed row was checked. Example:
    /// removing accounts 4 and 7 where only 7 was checked republishes the remaining checked
    /// accounts.
    /// </summary>
    private void AccountsRemovedEvent_Handler(IEnumerable<AccountModel> accounts)
    {
        bool lIsAnyAccountSelected = false;

        foreach (AccountModel account in accounts)
        {
            AccountSelectionModel lAccount = Accounts.FirstOrDefault(iAccount => iAccount.Id == account.Id);

            if (lAccount != null)
            {
                Accounts.Remove(lAccount);

                if (lAccount.IsSelected)
                {
                    lIsAnyAccountSelected = true;
                }
            }
        }

        if (lIsAnyAccountSelected)
        {
            SelectionChanged_Handler();
        }
    }
    #endregion
}
