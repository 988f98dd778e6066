/*
 * Lets the user build and edit the list of follower (slave) accounts of one MetaTrader account
 * type for a profile. Loaded reads the account type and any existing accounts from the navigation
 * parameters. It also fills the order types and creates a blank NewAccount of that type for the
 * entry form to edit. The add, modify and remove commands change SlaveAccounts and then publish
 * the whole collection through SlaveAccountSelectionChangedEvent, so listeners always receive the
 * full current list. A filtered view over SlaveAccounts is refreshed whenever SearchText changes,
 * including when the text arrives through the search event. Unloaded unsubscribes from both events
 * and clears all state so the same instance can be loaded again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using melveVik.CtraderAccountsModule.Enums;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.MirroringModule.Events;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Events;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;

namespace melveVik.MirroringModule.ViewModels
{
    public class MetaTraderSlaveAccountSelectionViewModel : SlaveAccountSelectionViewModel
    {
        /// <summary>
        /// Default view of SlaveAccounts, shared by every control bound to that collection. Because
        /// its Filter is FilterAccounts, the search hides rows in all of those bindings.
        /// </summary>
        private readonly ICollectionView _accountsCollectionView;
        private readonly CustomDialogCoordinator _dialogCoordinator;
        /// <summary>
        /// Form buffer for the entry fields. It joins SlaveAccounts only when AddOrUpdateAccount
        /// adds it, and a fresh instance replaces it straight after, so typing in the form never
        /// edits a listed account directly.
        /// </summary>
        private MetaTraderSlaveAccount _newAccount;
        /// <summary>
        /// The listed account being edited. ModifyAccount sets it, and AddOrUpdateAccount writes
        /// the form values back into it and then clears it.
        /// </summary>
        private MetaTraderSlaveAccount _accountToModify;
        private bool _isModifying;
        private string _searchText;

        public MetaTraderSlaveAccountSelectionViewModel(IEventAggregator eventAggregator, CustomDialogCoordinator dialogCoordinator, AccountColumnsSettings columnsSettings) : base(eventAggregator, columnsSettings)
        {
            _dialogCoordinator = dialogCoordinator;
            SlaveAccounts = new ObservableCollection<MetaTraderSlaveAccount>();
            _accountsCollectionView = CollectionViewSource.GetDefaultView(SlaveAccounts);
            _accountsCollectionView.Filter = FilterAccounts;

            OrderTypes = new ObservableCollection<OrderType>();
            SelectedAccounts = new ObservableCollection<MetaTraderSlaveAccount>();
            // Raises a property change for SelectedAccounts on every add or remove.
            // ObservesProperty on RemoveSelectedAccountsCommand only reacts to property changes,
            // so without this the command would never re-check SelectedAccounts.Any().
            SelectedAccounts.CollectionChanged += (sender, args) => RaisePropertyChanged(nameof(SelectedAccounts));

            AddOrUpdateAccountCommand = new DelegateCommand(AddOrUpdateAccount);
            ModifyAccountCommand = new DelegateCommand<MetaTraderSlaveAccount>(ModifyAccount);
            RemoveAccountCommand = new DelegateCommand<MetaTraderSlaveAccount>(RemoveAccount);
            RemoveSelectedAccountsCommand = new DelegateCommand(RemoveSelectedAccounts, () => SelectedAccounts.Any()).ObservesProperty(() => SelectedAccounts);
        }

        public DelegateCommand AddOrUpdateAccountCommand { get; }
        public DelegateCommand<MetaTraderSlaveAccount> ModifyAccountCommand { get; }
        public DelegateCommand<MetaTraderSlaveAccount> RemoveAccountCommand { get; }
        public DelegateCommand RemoveSelectedAccountsCommand { get; }
        public ObservableCollection<MetaTraderSlaveAccount> SlaveAccounts { get; }
        public ObservableCollection<MetaTraderSlaveAccount> SelectedAccounts { get; }
        public ObservableCollection<OrderType> OrderTypes { get; }

        public MetaTraderSlaveAccount NewAccount
        {
            get => _newAccount;
            set => SetProperty(ref _newAccount, value);
        }

        public bool IsModifying
        {
            get => _isModifying;
            set => SetProperty(ref _isModifying, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                SetProperty(ref _searchText, value);
                // Refresh reruns FilterAccounts over every item; without it the view would keep
                // showing the result of the previous search text.
                _accountsCollectionView.Refresh();
            }
        }

        protected override async void Loaded()
        {
            EventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Subscribe(ColumnColorSettingsChangedEvent_Handler);
            EventAggregator.GetEvent<SlaveAccountSearchEvent>().Subscribe(SlaveAccountSearchEvent_Handler);

            // Market, Limit and Stop apply to both account types; StopLimit is added only in
            // the Mt5 branch below.
            OrderTypes.AddRange(new[] {OrderType.Market, OrderType.Limit, OrderType.Stop});

            // The passed type decides which concrete class NewAccount gets. Existing accounts are
            // loaded only when the ProfileSlaveAccounts parameter is a sequence of that same type;
            // otherwise the list starts empty.
            if (NavigationContext.Parameters["SlaveAccountType"] is Type slaveAccountType)
            {
                if (slaveAccountType == typeof(CtraderToMt4SlaveAccount))
                {
                    if (NavigationContext.Parameters["ProfileSlaveAccounts"] is IEnumerable<CtraderToMt4SlaveAccount> slaveAccounts)
                    {
                        SlaveAccounts.AddRange(slaveAccounts);
                    }

                    NewAccount = new CtraderToMt4SlaveAccount();
                }
                else if (slaveAccountType == typeof(CtraderToMt5SlaveAccount))
                {
                    if (NavigationContext.Parameters["ProfileSlaveAccounts"] is IEnumerable<CtraderToMt5SlaveAccount> slaveAccounts)
                    {
                        SlaveAccounts.AddRange(slaveAccounts);
                        // StopLimit is offered only when the Mt5 account list parameter is also
                        // present.
                        OrderTypes.Add(OrderType.StopLimit);
                    }

                    NewAccount = new CtraderToMt5SlaveAccount();
                }
            }
            
            // NewAccount is still null here when the type parameter is missing or matches neither
            // account class, and this dialog is then the only feedback.
            if (NewAccount == null)
            {
                await _dialogCoordinator.ShowMessageAsync(this, "Error", "A valid slave account type is not passed");
            }
        }

        /// <summary>
        /// Every collection is cleared here because Loaded adds to the collections with AddRange
        /// rather than replacing them. Anything left over would show up twice, both entries and
        /// order types, on the next load.
        /// </summary>
        protected override void Unloaded()
        {
            base.Unloaded();
            EventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Unsubscribe(ColumnColorSettingsChangedEvent_Handler);
            EventAggregator.GetEvent<SlaveAccountSearchEvent>().Unsubscribe(SlaveAccountSearchEvent_Handler);
            IsModifying = false;
            SearchText = string.Empty;
            SlaveAccounts.Clear();
            SelectedAccounts.Clear();
            OrderTypes.Clear();
            NewAccount = null;
        }

        /// <summary>
        /// Copies the chosen account's number and broker into a new form object of the same
        /// concrete type instead of binding the form to the listed account. Changes therefore reach
        /// the list only when AddOrUpdateAccount runs. Any other account type throws.
        /// </summary>
        private void ModifyAccount(MetaTraderSlaveAccount account)
        {
            _accountToModify = account;
            NewAccount = account switch
            {
                CtraderToMt4SlaveAccount _ => new CtraderToMt4SlaveAccount(),
                CtraderToMt5SlaveAccount _ => new CtraderToMt5SlaveAccount(),
                _ => throw new InvalidOperationException("The account type is not valid")
            };
            NewAccount.AccountNumber = account.AccountNumber;
            NewAccount.Broker = account.Broker;
            IsModifying = true;
        }

        /// <summary>
        /// Removes the account if it is present and publishes the list even when nothing was
        /// removed; a null argument throws.
        /// </summary>
        private void RemoveAccount(MetaTraderSlaveAccount account)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            if (SlaveAccounts.Contains(account))
            {
                SlaveAccounts.Remove(account);
            }

            EventAggregator.GetEvent<SlaveAccountSelectionChangedEvent>().Publish(SlaveAccounts);
        }

        /// <summary>
        /// Publishes once for each selected account, because every RemoveAccount call publishes on
        /// its own. A snapshot is walked, since removing a row also drops it from the bound selection.
        /// </summary>
        private void RemoveSelectedAccounts()
        {
            foreach (var account in SelectedAccounts.ToArray())
            {
                RemoveAccount(account);
            }
        }

        /// <summary>
        /// Checks the form first. In modify mode it writes the number and broker into
        /// _accountToModify; otherwise it adds the form object itself to SlaveAccounts. Either way
        /// it then swaps in a blank object of the same type and publishes the list.
        /// </summary>
        private async void AddOrUpdateAccount()
        {
            // An account number of 0 is treated as not entered.
            if (NewAccount.AccountNumber == 0)
            {
                await _dialogCoordinator.ShowMessageAsync(this, "Error", "Please provide the account number before adding it");
                return;
            }

            if (string.IsNullOrEmpty(NewAccount.Broker))
            {
                await _dialogCoordinator.ShowMessageAsync(this, "Error", "Please provide the account broker before adding it");
                return;
            }

            // If IsModifying is set but _accountToModify is null, the edit is dropped, and the
            // mode is still switched back to adding.
            if (IsModifying)
            {
                if (_accountToModify != null)
                {
                    _accountToModify.AccountNumber = NewAccount.AccountNumber;
                    _accountToModify.Broker = NewAccount.Broker;
                    _accountToModify = null;
                }

                IsModifying = false;
            }
            else
            {
                SlaveAccounts.Add(NewAccount);
            }

            // Replacing NewAccount keeps the instance just added to SlaveAccounts out of reach of
            // the form's bindings.
            NewAccount = NewAccount switch
            {
                CtraderToMt4SlaveAccount _ => new CtraderToMt4SlaveAccount(),
                CtraderToMt5SlaveAccount _ => new CtraderToMt5SlaveAccount(),
                _ => throw new InvalidOperationException("The account type is not valid")
            };

            EventAggregator.GetEvent<SlaveAccountSelectionChangedEvent>().Publish(SlaveAccounts);
        }

        private void SlaveAccountSearchEvent_Handler(string text)
        {
            SearchText = text;
        }

        /// <summary>
        /// Keeps every item when the search text is empty or the item is not a
        /// MetaTraderSlaveAccount. Otherwise it matches the text case-insensitively as a substring
        /// of the account number's digits or of the broker. For example, "123" keeps account 51234,
        /// and "dem" keeps an account whose broker is "Demo".
        /// </summary>
        private bool FilterAccounts(object obj)
        {
            if (string.IsNullOrEmpty(SearchText) || !(obj is MetaTraderSlaveAccount account))
            {
                return true;
            }
            var stringComparison = StringComparison.OrdinalIgnoreCase;
            return account.AccountNumber.ToString().Contains(SearchText, stringComparison) ||
                   !string.IsNullOrEmpty(account.Broker) && account.Broker.Contains(SearchText, stringComparison);
        }

        /// <summary>
        /// This override and the three after it apply the new flag value to every account in
        /// SlaveAccounts, including accounts hidden by the search filter.
        /// </summary>
        protected override void OnReverseTradingChanged(bool value)
        {
            foreach (var account in SlaveAccounts)
            {
                account.ReverseTrading = value;
            }
        }

        protected override void OnSyncOpenOrdersChanged(bool value)
        {
            foreach (var account in SlaveAccounts)
            {
                account.SyncOpenOrders = value;
            }
        }

        protected override void OnSyncClosedOrdersChanged(bool value)
        {
            foreach (var account in SlaveAccounts)
            {
                account.SyncClosedOrders = value;
            }
        }

        protected override void IgnoreNewTradesChanged(bool value)
        {
            foreach (var account in SlaveAccounts)
            {
                account.IgnoreNewTrades = value;
            }
        }
    }
}
