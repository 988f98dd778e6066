/*
 * Shows one account's deposits and withdrawals for a chosen date range. On navigation it takes the
 * account from the navigation parameters and sets the range to run from the account's registration
 * time to now. Loading first shows the transactions already stored on the account. It then asks
 * the API only for records after the newest stored one, adds the new records to the bound list and
 * saves them back on the account through the repository. A collection view filters the rows by
 * search text, and a cancellable progress dialog, which also closes on API disconnect, covers the
 * API call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Factories;
using melveVik.CtraderAccountsModule.Models;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Extensions;
using melveVik.SharedModule.Helpers;
using OpenAPI;

namespace melveVik.CtraderAccountsModule.ViewModels;

public class AccountTransactionsViewModel : ViewModelBase
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IEntityRepository<AccountModel> _accountsRepository;
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly IOpenApiService _apiService;
    /// <summary>
    /// Default view of Transactions, so controls bound straight to Transactions show only the rows
    /// that FilterTransactions accepts.
    /// </summary>
    private readonly ICollectionView _transactionsCollectionView;

    private AccountModel _account;
    private string _searchText;
    private DateTime _startDate;
    private DateTime _endDate;
    /// <summary>
    /// Shared by LoadTransactions and the cancel and disconnect handlers; each load replaces both
    /// of these fields.
    /// </summary>
    private ProgressDialogController _currentOpenDialogController;
    private CancellationTokenSource _cancellationTokenSource;

    public AccountTransactionsViewModel(IEntityRepository<AccountModel> accountsRepository, IEventAggregator eventAggregator, CustomDialogCoordinator dialogCoordinator, IOpenApiService apiService)
    {
        _accountsRepository = accountsRepository;
        _eventAggregator = eventAggregator;
        _dialogCoordinator = dialogCoordinator;
        _apiService = apiService;
        Transactions = new ObservableCollection<TransactionModel>();
        _transactionsCollectionView = CollectionViewSource.GetDefaultView(Transactions);
        _transactionsCollectionView.Filter = FilterTransactions;
        SelectedTransactions = new ObservableCollection<TransactionModel>();
        // Raises a property change on every add or remove, so bindings re-read the selection even
        // though the collection instance never changes.
        SelectedTransactions.CollectionChanged += delegate { RaisePropertyChanged(nameof(SelectedTransactions)); };
        LoadTransactionsCommand = new DelegateCommand(LoadTransactions);
    }

    public DelegateCommand LoadTransactionsCommand { get; set; }
    public ObservableCollection<TransactionModel> SelectedTransactions { get; }
    public ObservableCollection<TransactionModel> Transactions { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            SetProperty(ref _searchText, value);
            // The view cannot see that SearchText changed, so Refresh reruns FilterTransactions
            // over every row.
            _transactionsCollectionView.Refresh();
        }
    }

    public AccountModel Account
    {
        get { return _account; }
        set { SetProperty(ref _account, value); }
    }

    public DateTime StartDate
    {
        get { return _startDate; }
        set { SetProperty(ref _startDate, value); }
    }

    public DateTime EndDate
    {
        get { return _endDate; }
        set { SetProperty(ref _endDate, value); }
    }

    protected override void Loaded()
    {
        // The parent account screen passes the stored model under the "AccountModel" key; any
        // other value stops navigation with an exception.
        if (NavigationContext.Parameters["AccountModel"] is not AccountModel accountModel)
        {
            throw new InvalidOperationException("No account has been passed");
        }

        // Rows are kept when the same account is shown again and cleared only when it changes, but
        // the date range below is reset every time.
        if (Account != accountModel)
        {
            ClearRecords();
            Account = accountModel;
        }

        // DateTimeOffset.DateTime drops the offset and keeps the clock time as written in the
        // registration's own offset.
        StartDate = Account.RegistrationTime.DateTime;
        EndDate = DateTime.Now;
        // The handler runs on the UI thread so it can close the dialog; Unloaded removes it again
        // so repeated loads don't stack subscriptions.
        _eventAggregator.GetEvent<ApiDisconnectedEvent>().Subscribe(DisconnectedEvent_Handler, ThreadOption.UIThread);
    }

    protected override void Unloaded()
    {
        _eventAggregator.GetEvent<ApiDisconnectedEvent>().Unsubscribe(DisconnectedEvent_Handler);
    }

    private bool FilterTransactions(object obj)
    {
        // An empty search, or an item that is not a transaction, always passes.
        if (string.IsNullOrEmpty(SearchText) || obj is not TransactionModel iTransaction)
        {
            return true;
        }

        var comparison = StringComparison.OrdinalIgnoreCase;

        // The search is a case-insensitive substring test on the note or the type name; for
        // example, "abc" matches a note "xABCy".
        return iTransaction.Note.IndexOf(SearchText, comparison) >= 0 ||
               iTransaction.Type.ToString().IndexOf(SearchText, comparison) >= 0;
    }

    private async void LoadTransactions()
    {
        // Equal dates are rejected too, so the range must be longer than zero.
        if (StartDate >= EndDate)
        {
            await _dialogCoordinator.ShowMessageAsync(this, "Error", "The start date must be before the end date");
            return;
        }

        // The list is cleared so it shows only records for the requested range.
        ClearRecords();

        var startDateTimeOffset = new DateTimeOffset(StartDate);

        var cachedTransactions = GetTransactionsFromDatabase().ToArray();

        if (cachedTransactions.Any())
        {
            await InsertRecordsToCollections(cachedTransactions);
            // Transactions holds only the cached rows at this point. If they end at time T, the
            // API is asked only for T to EndDate; a record at T that comes back again is skipped
            // by the Contains checks.
            startDateTimeOffset = Transactions.OrderBy(iTrade => iTrade.Time).Last().Time;
        }

        _cancellationTokenSource = new CancellationTokenSource();

        _currentOpenDialogController = await _dialogCoordinator.ShowProgressAsync(this, "Loading Transactions", "Please wait...", isCancelable: true);

        // The dialog is the only way to cancel; this handler signals the token source and closes
        // the dialog.
        _currentOpenDialogController.Canceled += CurrentOpenDialogController_Canceled;

        try
        {
            var transactionsFromApi = await _apiService.GetCashFlowHistory(_account.Id, _account.IsLive, startDateTimeOffset, EndDate);

            // Records that arrive after the user canceled are neither shown nor stored.
            if (transactionsFromApi.Any() && !_cancellationTokenSource.IsCancellationRequested)
            {
                // Each API record is mapped to a model tied to the current Account.
                TransactionModel[] transactions = transactionsFromApi.Select(iTransaction => TransactionFactory.GetTransaction(iTransaction, Account))
                    .ToArray();

                // Rows are shown first and then stored, and both steps skip records already
                // present.
                await InsertRecordsToCollections(transactions);

                InsertRecordsToDatabase(transactions);
            }
        }
        finally
        {
            // The cancel or disconnect handlers may already have closed the dialog, so it is
            // closed here only if it is still open.
            if (_currentOpenDialogController is { IsOpen: true })
            {
                await _currentOpenDialogController.CloseSafeAsync();
            }

            _cancellationTokenSource.Dispose();
        }
    }

    private async void CurrentOpenDialogController_Canceled(object sender, EventArgs e)
    {
        _cancellationTokenSource.Cancel();

        _cancellationTokenSource.Dispose();

        if (_currentOpenDialogController is { IsOpen: true })
        {
            await _currentOpenDialogController.CloseSafeAsync();
        }
    }

    /// <summary>
    /// Reads the transactions kept in memory on the account model rather than querying the
    /// repository, matching this account's id within an inclusive start-to-end range.
    /// </summary>
    private IEnumerable<TransactionModel> GetTransactionsFromDatabase()
    {
        var startDateTimeOffset = new DateTimeOffset(StartDate);
        var endDateTimeOffset = new DateTimeOffset(EndDate);

        return Account.Transactions.Where(iTransaction =>
                iTransaction.AccountId == Account.Id &&
                iTransaction.Time >= startDateTimeOffset &&
                iTransaction.Time <= endDateTimeOffset)
            .ToArray();
    }

    private void ClearRecords()
    {
        Transactions.Clear();
        SelectedTransactions.Clear();
    }

    /// <summary>
    /// Each add is marshalled to the UI dispatcher and awaited, so rows appear one at a time in
    /// input order; Contains relies on TransactionModel equality to skip duplicates.
    /// </summary>
    private async Task InsertRecordsToCollections(IEnumerable<TransactionModel> transactions)
    {
        foreach (var transaction in transactions)
        {
            if (Transactions.Contains(transaction) == false)
            {
                await Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    Transactions.Add(transaction);
                });
            }
        }
    }

    /// <summary>
    /// Only unseen transactions are appended, and then the whole account, including its transaction
    /// list, goes to AddOrUpdate.
    /// </summary>
    private void InsertRecordsToDatabase(IEnumerable<TransactionModel> transactions)
    {
        foreach (var transaction in transactions)
        {
            if (Account.Transactions.Contains(transaction) == false)
            {
                Account.Transactions.Add(transaction);
            }
        }

        _accountsRepository.AddOrUpdate(Account);
    }

    /// <summary>
    /// A disconnect only closes the progress dialog; the load's finally block then finds it closed.
    /// </summary>
    private async void DisconnectedEvent_Handler()
    {
        if (_currentOpenDialogController is { IsOpen: true })
        {
            await _currentOpenDialogController.CloseAsync();
        }
    }
}
