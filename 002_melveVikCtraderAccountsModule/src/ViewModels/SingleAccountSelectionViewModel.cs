/*
 * Shows the active accounts grouped by broker for a single choice and publishes the chosen
 * AccountModel when the selection command runs. Loaded clears the choice and replaces Accounts
 * with a fresh collection. It then groups that collection's default view and restores the account
 * whose id was passed in navigation. Removal events drop the affected accounts and clear the
 * choice if it was among them.
 */
using System;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Settings;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using melveVik.CtraderAccountsModule.Models;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Events;
using melveVik.SharedModule.Helpers;
using Prism.Commands;
using Prism.Events;
using System.Collections.Generic;

namespace melveVik.CtraderAccountsModule.ViewModels;

public class SingleAccountSelectionViewModel : ViewModelBase
{
    #region Fields
    private readonly IEventAggregator _eventAggregator;
    private readonly IEntityRepository<AccountModel> _accountsRepository;
    #endregion

    #region Constructor
    public SingleAccountSelectionViewModel(IEntityRepository<AccountModel> accountsRepository,
        IEventAggregator eventAggregator, AccountColumnsSettings columnsSettings)
    {
        _accountsRepository = accountsRepository;

        _eventAggregator = eventAggregator;

        ColumnsSettings = columnsSettings;

        AccountsSelectionChangedCommand = new DelegateCommand(AccountsSelectionChanged_Handler);
        _eventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Subscribe(ColumnColorSettingsChangedEvent_Handler);
        _eventAggregator.GetEvent<AccountsRemovedEvent>().Subscribe(AccountsRemovedEvent_Handler, ThreadOption.UIThread);
    }
    #endregion

    #region Properties
    public DelegateCommand AccountsSelectionChangedCommand { get; }
    #endregion

    #region Bindings
    #region Collections
    private ObservableCollection<AccountModel> _accounts;
    public ObservableCollection<AccountModel> Accounts
    {
        get => _accounts;
        set => SetProperty(ref _accounts, value);
    }
    #endregion
    #region Objects
    private AccountModel _selectedAccount;
	public AccountModel SelectedAccount
	{
		get => _selectedAccount;
		set => SetProperty(ref _selectedAccount, value);
	}
	#endregion
    #region Settings
    public AccountColumnsSettings ColumnsSettings { get; }
    #endregion
    #endregion

    #region BaseMethods
    protected override async void Loaded()
	{
        // Cleared before loading so that a choice from an earlier navigation does not survive when
        // no id is passed.
        SelectedAccount = null;
        await LoadAccounts();
        GroupAccountsByBroker();
        SelectPassedAccount();
    }
    #endregion

    #region Methods
    private async Task LoadAccounts()
    {
        IEnumerable<AccountModel> iAccounts = await _accountsRepository.GetAll().ContinueWith(task =>
            task.Result.Where(iAccount => iAccount.IsActive), TaskContinuationOptions.OnlyOnRanToCompletion);
        // A new collection instance replaces the old one on every load, which is why grouping is
        // applied only after loading.
        Accounts = new ObservableCollection<AccountModel>(iAccounts);
    }
    private void GroupAccountsByBroker()
    {
        // The default view belongs to the current Accounts instance. Clearing its groupings first
        // stops repeated calls from stacking duplicate BrokerName groups.
        ICollectionView lAccountsCollection = CollectionViewSource.GetDefaultView(Accounts);
        lAccountsCollection.GroupDescriptions.Clear();
        lAccountsCollection.GroupDescriptions.Add(new PropertyGroupDescription("BrokerName"));
    }
    private void SelectPassedAccount()
    {
        if (NavigationContext.Parameters["SelectedAccountId"] != null)
        {
            // The parameter must hold a boxed long, or the cast throws. An id with no matching
            // account leaves SelectedAccount null.
            long lSelectedAccountId = (long)NavigationContext.Parameters["SelectedAccountId"];
            SelectedAccount = Accounts.FirstOrDefault(iAccount => iAccount.Id == lSelectedAccountId);
        }
    }
    #endregion

    #region EventsHandlers
    private void AccountsSelectionChanged_Handler()
    {
        // A null choice, such as after the selected account was removed, is not published.
        if (SelectedAccount == null)
        {
            return;
        }

        _eventAggregator.GetEvent<SingleAccountSelectionChangedEvent>().Publish(SelectedAccount);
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
    /// Accounts are matched here with == and Contains, not by Id as in the multi-account view.
    /// Clearing SelectedAccount publishes nothing by itself.
    /// </summary>
    private void AccountsRemovedEvent_Handler(IEnumerable<AccountModel> accounts)
    {
        foreach (AccountModel account in accounts)
        {
            if (SelectedAccount == account)
            {
                SelectedAccount = null;
            }
            if (Accounts.Contains(account))
            {
                Accounts.Remove(account);
            }
        }
    }
    #endregion
}
