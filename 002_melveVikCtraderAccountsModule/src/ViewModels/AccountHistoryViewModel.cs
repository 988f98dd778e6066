/*
 * Shows the closed trades of one account within a date range in an observable list, filtered live
 * by a search string. Loading first shows the trades already stored on the account. It then asks
 * the API service for deals from the newest stored trade's creation time (or StartDate) up to
 * EndDate, turns them into trades, and adds the new ones to both the list and the account's trade
 * collection. The loading method, its cancel handler and the disconnect handler share one progress
 * dialog and one token source. Navigation must pass the account before anything else runs, and the
 * disconnect subscription lasts only from Loaded to Unloaded.
 */
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Factories;
using melveVik.CtraderAccountsModule.Models;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Extensions;
using melveVik.SharedModule.Helpers;
using MahApps.Metro.Controls.Dialogs;
using OpenAPI;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace melveVik.CtraderAccountsModule.ViewModels
{
    public class AccountHistoryViewModel : ViewModelBase
    {
        private readonly IEntityRepository<AccountModel> _accountsRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly CustomDialogCoordinator _dialogCoordinator;
        private readonly IOpenApiService _apiService;

        /// <summary>
        /// This is the default view over HistoricalTrades, and FilterHistoricalTrades is its
        /// Filter, so calling Refresh runs the filter again on every item.
        /// </summary>
        private readonly ICollectionView _historicalTradesCollectionView;

        /// <summary>
        /// Set anew on each load and read by the cancel and disconnect handlers, so all of them
        /// close the same dialog.
        /// </summary>
        private ProgressDialogController _currentOpenDialogController;
        private CancellationTokenSource _cancellationTokenSource;

        public AccountHistoryViewModel(IEntityRepository<AccountModel> accountsRepository, IEventAggregator eventAggregator,
            CustomDialogCoordinator dialogCoordinator, IOpenApiService apiService)
        {
            _accountsRepository = accountsRepository;
            _eventAggregator = eventAggregator;
            _dialogCoordinator = dialogCoordinator;
            _apiService = apiService;

            HistoricalTrades = new ObservableCollection<HistoricalTradeModel>();
            // GetDefaultView returns the view that bound controls also use, so the filter set here
            // affects what they display.
            _historicalTradesCollectionView = CollectionViewSource.GetDefaultView(HistoricalTrades);
            _historicalTradesCollectionView.Filter = FilterHistoricalTrades;

            SelectedHistoricalTrades = new ObservableCollection<HistoricalTradeModel>();
            // The collection reference never changes, so raising a property change for it lets
            // bindings that read its contents or count update when items are added or removed.
            SelectedHistoricalTrades.CollectionChanged += (sender, args) => RaisePropertyChanged(nameof(SelectedHistoricalTrades));

            LoadHistoryCommand = new DelegateCommand(LoadHistory);
            CleanHistoryCommand = new DelegateCommand(CleanHistory);
        }

        public DelegateCommand LoadHistoryCommand { get; }
        public DelegateCommand CleanHistoryCommand { get; }

        public ObservableCollection<HistoricalTradeModel> SelectedHistoricalTrades { get; }
        public ObservableCollection<HistoricalTradeModel> HistoricalTrades { get; }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set
            {
                SetProperty(ref _searchText, value);
                // The filter is run again after each change. An empty or null search shows every
                // trade.
                _historicalTradesCollectionView.Refresh();
            }
        }

        private AccountModel _account;
        public AccountModel Account
        {
            get => _account;
            set => SetProperty(ref _account, value);
        }

        private DateTime _startDate;
        public DateTime StartDate
        {
            get => _startDate;
            set => SetProperty(ref _startDate, value);
        }

        private DateTime _endDate;
        public DateTime EndDate
        {
            get => _endDate;
            set => SetProperty(ref _endDate, value);
        }

        protected override void Loaded()
        {
            // Navigation must supply an AccountModel, because every other member reads Account.
            if (NavigationContext.Parameters["AccountModel"] is not AccountModel account)
            {
                throw new InvalidOperationException("No account has been passed");
            }

            // Records are cleared only when a different account arrives, so returning to the same
            // account keeps the trades already shown. The dates are reset either way.
            if (Account != account)
            {
                ClearRecords();
                Account = account;
            }

            StartDate = Account.RegistrationTime.DateTime;
            EndDate = DateTime.Now;

            // ThreadOption.UIThread runs the handler on the dispatcher, where the dialog can be
            // closed.
            _eventAggregator.GetEvent<ApiDisconnectedEvent>().Subscribe(DisconnectedEvent_Handler, ThreadOption.UIThread);
        }

        protected override void Unloaded()
        {
            _eventAggregator.GetEvent<ApiDisconnectedEvent>().Unsubscribe(DisconnectedEvent_Handler);
        }

        /// <summary>
        /// A trade matches when the search text is a case-insensitive substring of its symbol's
        /// name or of its side's name. For example, "usd" matches a trade whose symbol name
        /// contains USD. First requires every shown trade's SymbolId to be present in the account's
        /// symbols.
        /// </summary>
        private bool FilterHistoricalTrades(object obj)
        {
            if (!string.IsNullOrEmpty(SearchText) && obj is HistoricalTradeModel trade)
            {
                const StringComparison compare = StringComparison.OrdinalIgnoreCase;
                return _account.Symbols.First(symbol => symbol.Id == trade.SymbolId).Name.IndexOf(SearchText, compare) >= 0 ||
                    trade.TradeSide.ToString().IndexOf(SearchText, compare) >= 0;
            }

            return true;
        }

        private async void LoadHistory()
        {
            // An empty or inverted range is rejected before the displayed collections are touched.
            if (StartDate >= EndDate)
            {
                await _dialogCoordinator.ShowMessageAsync(this, "Error", "The start date must be before the end date");
                return;
            }

            ClearRecords();

            DateTimeOffset startDateTimeOffset = StartDate;
            var historicalTrades = GetHistoricalTradesFromDatabase().ToArray();

            if (historicalTrades.Any())
            {
                await InsertRecordsToCollections(historicalTrades);
                // The API fetch restarts at the newest stored trade. If stored trades run up to
                // time T, only deals from T to EndDate are requested. The trade at T itself may
                // come back, and the insert methods skip it when it compares equal to one already
                // held.
                startDateTimeOffset = HistoricalTrades.OrderBy(iTrade => iTrade.CreationTime).Last().CreationTime;
            }

            _cancellationTokenSource = new CancellationTokenSource();
            // Passing true makes the dialog cancelable, and its Canceled event is wired on the
            // next line.
            _currentOpenDialogController = await _dialogCoordinator.ShowProgressAsync(this, "Loading History", "Please wait...", true);
            _currentOpenDialogController.Canceled += CurrentOpenDialogController_Canceled;

            try
            {
                var deals = await _apiService.GetDeals(_account.Id, _account.IsLive, startDateTimeOffset, EndDate);
                // Deals that arrive after the user canceled are neither shown nor stored.
                if (deals.Any() && !_cancellationTokenSource.IsCancellationRequested)
                {
                    // Deals whose symbol is unknown to the account are dropped. Only trades that
                    // close a position or carry a non-zero closed volume are kept, so an opening
                    // deal with zero closed volume is left out. The query is deferred, so each
                    // insert method below enumerates it on its own.
                    var entities = deals
                        .Select(deal => (deal, symbol: Account.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == deal.SymbolId)))
                        .Where(e => e.symbol != null)
                        .Select(e => (e.deal, trade: HistoricalTradeFactory.GetHistoricalTrade(e.deal, e.symbol, Account)))
                        .Where(e => e.trade.IsClosing || e.trade.ClosedVolume != decimal.Zero)
                        .Select(e => e.trade);

                    await InsertRecordsToCollections(entities);
                    InsertRecordsToDatabase(entities);
                }
            }
            finally
            {
                // The cancel or disconnect handler may already have closed the dialog, hence the
                // IsOpen check.
                if (_currentOpenDialogController != null && _currentOpenDialogController.IsOpen)
                {
                    await _currentOpenDialogController.CloseSafeAsync();
                }

                _cancellationTokenSource.Dispose();
            }
        }

        private async void CurrentOpenDialogController_Canceled(object sender, EventArgs e)
        {
            // Signals cancellation to anything holding this source's token.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();

            if (_currentOpenDialogController != null && _currentOpenDialogController.IsOpen)
            {
                await _currentOpenDialogController.CloseSafeAsync();
            }
        }

        /// <summary>
        /// Returns stored trades for this account whose creation time falls within StartDate to
        /// EndDate, inclusive at both ends. ToList builds the result once.
        /// </summary>
        private IEnumerable<HistoricalTradeModel> GetHistoricalTradesFromDatabase()
        {
            DateTimeOffset startDateTimeOffset = StartDate;
            DateTimeOffset endDateTimeOffset = EndDate;

            return _account.Trades.Where(iTrade => iTrade.AccountId == Account.Id && iTrade.CreationTime >= startDateTimeOffset && iTrade.CreationTime <= endDateTimeOffset).ToList();
        }

        private void ClearRecords()
        {
            HistoricalTrades.Clear();
            SelectedHistoricalTrades.Clear();
        }

        /// <summary>
        /// Skips trades already in the list. Each Add is queued on the UI dispatcher because the
        /// bound collection must change on the UI thread. Awaiting each call keeps the trades in
        /// their input order.
        /// </summary>
        private async Task InsertRecordsToCollections(IEnumerable<HistoricalTradeModel> historicalTrades)
        {
            foreach (var historicalTrade in historicalTrades)
            {
                if (!HistoricalTrades.Contains(historicalTrade))
                {
                    await Application.Current.Dispatcher.BeginInvoke(new Action(() => HistoricalTrades.Add(historicalTrade)));
                }
            }
        }

        /// <summary>
        /// Adds the trades not yet held to the account's trade collection, then saves the account
        /// through the repository.
        /// </summary>
        private void InsertRecordsToDatabase(IEnumerable<HistoricalTradeModel> historicalTrades)
        {
            foreach (var historicalTrade in historicalTrades)
            {
                if (!Account.Trades.Contains(historicalTrade))
                {
                    Account.Trades.Add(historicalTrade);
                }
            }

            _accountsRepository.AddOrUpdate(Account);
        }

        /// <summary>
        /// Empties the stored trades and saves the account through the repository. The displayed
        /// list stays as it is until the next load.
        /// </summary>
        private void CleanHistory()
        {
            Account.Trades.Clear();
            _accountsRepository.AddOrUpdate(Account);
        }

        /// <summary>
        /// Closes the progress dialog when the API disconnects, so it does not stay open waiting
        /// for a reply.
        /// </summary>
        private async void DisconnectedEvent_Handler()
        {
            if (_currentOpenDialogController != null && _currentOpenDialogController.IsOpen)
            {
                await _currentOpenDialogController.CloseAsync();
            }
        }
    }
}
