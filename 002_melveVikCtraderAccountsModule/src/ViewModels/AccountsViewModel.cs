/*
 * Backs the trading-accounts list screen. The repository loads accounts into Accounts, and a
 * filtered default view over that collection is driven by SearchText. A separate SelectedAccounts
 * collection tracks the selection, and every change to it is republished on the event aggregator.
 * Remove and sync work on a snapshot of accounts, writing each one to the repository in turn
 * behind a cancellable progress dialog. Events raised elsewhere (category renames, added-accounts
 * results, column colour changes) update the items or settings in place or trigger a full reload.
 * Loaded fills the category sub-region and loads data only while the list is still empty.
 */
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Events;
using melveVik.SharedModule.Extensions;
using melveVik.SharedModule.Helpers;
using melveVik.SharedModule.Models;
using MahApps.Metro.Controls.Dialogs;
using OpenAPI;
using OpenAPI.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;

namespace melveVik.CtraderAccountsModule.ViewModels
{
  public class AccountsViewModel : ViewModelBase
  {
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly IEventAggregator _eventAggregator;
    private readonly IEntityRepository<AccountModel> _accountsRepository;
    private readonly IEntityRepository<ProfileModel> _profilesRepository;
    private readonly IRegionManager _regionManager;
    private readonly ITradingAccountsService _accountsService;
    private readonly AppInfoModel _infoModel;
    private readonly IDialogService _dialogService;

    private string _searchText;
    /// <summary>
    /// Default view of Accounts with FilterAccounts attached, so WPF controls bound to Accounts
    /// through this default view show only matching items; SearchText refreshes it.
    /// </summary>
    private readonly ICollectionView _accountsCollectionView;

    public AccountsViewModel(
      IEventAggregator eventAggregator,
      IEntityRepository<AccountModel> accountsRepository,
      IEntityRepository<ProfileModel> profilesRepository,
      CustomDialogCoordinator dialogCoordinator,
      IRegionManager regionManager,
      ITradingAccountsService accountsService,
      AppInfoModel infoModel,
      AccountColumnsSettings columnsSettings,
      IDialogService dialogService)
    {
      this._eventAggregator = eventAggregator;
      this._accountsRepository = accountsRepository;
      this._profilesRepository = profilesRepository;
      this._dialogCoordinator = dialogCoordinator;
      this._regionManager = regionManager;
      this._accountsService = accountsService;
      this._infoModel = infoModel;
      this._dialogService = dialogService;
      this.ColumnsSettings = columnsSettings;
      this.Accounts = new ObservableCollection<AccountModel>();
      this._accountsCollectionView = CollectionViewSource.GetDefaultView(Accounts);
      this._accountsCollectionView.Filter = FilterAccounts;
      this.SelectedAccounts = new ObservableCollection<AccountModel>();
      // The property reference never changes, so raising PropertyChanged here is what makes the
      // ObservesProperty commands below re-evaluate CanExecute; subscribers get a ToList copy, not
      // the live collection.
      this.SelectedAccounts.CollectionChanged += (sender, args) =>
      {
        this.RaisePropertyChanged(nameof(SelectedAccounts));
        this._eventAggregator.GetEvent<AccountsSelectionChangedEvent>().Publish(this.SelectedAccounts.ToList<AccountModel>());
      };
      this.RemoveAccountCommand = new DelegateCommand<AccountModel>(account => this.RemoveSelectedAccounts(account));
      // Passes an array snapshot, so later selection changes do not alter the set being removed.
      this.RemoveSelectedAccountsCommand = new DelegateCommand(() => this.RemoveSelectedAccounts(this.SelectedAccounts.ToArray<AccountModel>()), this.IsAnyAccountSelected).ObservesProperty<ObservableCollection<AccountModel>>(() => this.SelectedAccounts);
      this.SelectAllAccountsCommand = new DelegateCommand(this.SelectAllAccounts);
      this.ClearAccountsSelectionCommand = new DelegateCommand(this.ClearAccountsSelection, () => this.SelectedAccounts.Count > 0).ObservesProperty<ObservableCollection<AccountModel>>(() => this.SelectedAccounts);
      this.ShowColumnsColorSettingsCommand = new DelegateCommand(this.ShowColumnsColorSettings);
      // Enabled only when at least one account is selected and all selected accounts are active.
      this.SyncSelectedAccountsCommand = new DelegateCommand(this.SyncSelectedAccounts, this.SyncSelectedAccountsCanExecute).ObservesProperty<ObservableCollection<AccountModel>>(() => this.SelectedAccounts);
      this.OpenAccountCommand = new DelegateCommand<AccountModel>(this.OpenAccount);
      this.ReloadAccountsCommand = new DelegateCommand(this.LoadAccounts);
      this.AddAccountsCommand = new DelegateCommand(this.AddAccounts);
      _eventAggregator.GetEvent<CategoryNameChangedEvent>().Subscribe(this.CategoryNameChangedEvent_Handler);
      // Delivered on the UI thread because the handler shows a dialog and then replaces the
      // contents of Accounts.
      _eventAggregator.GetEvent<AccountsUpdatedEvent>().Subscribe(this.AccountsUpdatedEvent_Handler, ThreadOption.UIThread);
      this._eventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Subscribe(this.ColumnColorSettingsChangedEvent_Handler);
    }

    public DelegateCommand<AccountModel> RemoveAccountCommand { get; }

    public DelegateCommand RemoveSelectedAccountsCommand { get; }

    public DelegateCommand SelectAllAccountsCommand { get; }

    public DelegateCommand ClearAccountsSelectionCommand { get; }

    public DelegateCommand<AccountModel> OpenAccountCommand { get; }

    public DelegateCommand ShowColumnsColorSettingsCommand { get; }

    public DelegateCommand SyncSelectedAccountsCommand { get; }

    public DelegateCommand ReloadAccountsCommand { get; }

    public DelegateCommand AddAccountsCommand { get; }

    public ObservableCollection<AccountModel> Accounts { get; }

    public ObservableCollection<AccountModel> SelectedAccounts { get; }

    public AccountColumnsSettings ColumnsSettings { get; }

    /// <summary>
    /// Every change re-runs FilterAccounts over all items, so the visible list follows each
    /// keystroke.
    /// </summary>
    public string SearchText
    {
      get => this._searchText;
      set
      {
        this.SetProperty<string>(ref this._searchText, value, nameof (SearchText));
        this._accountsCollectionView.Refresh();
      }
    }

    /// <summary>
    /// Matching uses Contains, so it depends on CategoryModel equality; the query is materialised
    /// before any account is changed.
    /// </summary>
    private void CategoryNameChangedEvent_Handler(CategoryModel category)
    {
      (from account in this.Accounts
       where account.Categories.Contains<CategoryModel>(category)
       select account).ToList<AccountModel>().ForEach(account => account.ChangeCategoryName(category));
    }

    /// <summary>
    /// Picks one of three messages: success with the number of linked accounts, failure tied to a
    /// non-zero cID, or a generic error. The list is reloaded only after the dialog is dismissed,
    /// whatever the outcome.
    /// </summary>
    private async void AccountsUpdatedEvent_Handler(AccountsUpdatedEventArgs args)
    {
      if (args.IsSuccessful)
        await this._dialogCoordinator.ShowMessageAsync(this, $"cID Profile '{args.UserId}' Account(s) Added", $"{args.AuthorizedAccounts.Count<AccountModel>()} New trading account(s) have been added successfully");
      else if (args.UserId != 0L)
        await this._dialogCoordinator.ShowMessageAsync(this, $"cID Profile '{args.UserId}' Account(s) Disabled", "Due to unsuccessful account adding attempt all accounts related to abovementioned cID have been disabled on " + this._infoModel.Name + ", " + args.Error);
      else
        await this._dialogCoordinator.ShowMessageAsync(this, "Error", "Something went wrong during adding account attempt, " + args.Error);
      this.LoadAccounts();
    }

    private void ColumnColorSettingsChangedEvent_Handler(Type settingsType)
    {
      // Column colour events are shared across settings types; only AccountColumnsSettings
      // concerns this screen.
      if (!(settingsType == typeof (AccountColumnsSettings)))
        return;
      // Reload re-reads the stored values, and the notification makes bindings pick up the new
      // colours.
      this.ColumnsSettings.Reload();
      this.RaisePropertyChanged(nameof (ColumnsSettings));
    }

    protected override void Loaded()
    {
      // Navigation runs on every load, but data is fetched only when Accounts is empty, so
      // returning to the view keeps the current list; ReloadAccountsCommand forces a fresh load.
      this._regionManager.RequestNavigate("CtraderAccountsModule.AccountsView.CategoryViewRegion", "CategoryView");
      if (this.Accounts.Count != 0)
        return;
      this.LoadAccounts();
    }

    private async void LoadAccounts()
    {
      // The progress dialog opens before the fetch, and the finally block closes it even if the
      // fetch throws.
      ProgressDialogController dialogController = await this._dialogCoordinator.ShowProgressAsync(this, "Loading Accounts...", "Please wait...");
      try
      {
        IEnumerable<AccountModel> accounts = await this._accountsRepository.GetAll();
        // Clears and refills the same collection instance, so the collection view and its filter
        // stay attached.
        this.Accounts.Clear();
        this.Accounts.AddRange(accounts);
        // Drops selected items no longer in the list; Contains uses AccountModel equality, so a
        // selection survives only if a reloaded item compares equal to it.
        this.SelectedAccounts.ToList<AccountModel>().ForEach(account =>
        {
          if (this.Accounts.Contains(account))
            return;
          this.SelectedAccounts.Remove(account);
        });
      }
      finally
      {
        if (dialogController.IsOpen)
          await dialogController.CloseAsync();
      }
    }

    private void AddAccounts() => this._regionManager.RequestNavigate("Main.ContentRegion", "AddAccountsWithAuthCodeView");

    /// <summary>
    /// params lets RemoveAccountCommand pass a single account and the bulk command pass the
    /// selection snapshot. Declining the confirmation returns without touching anything.
    /// </summary>
    private async void RemoveSelectedAccounts(params AccountModel[] accounts)
    {
      if (await this._dialogCoordinator.ShowMessageAsync(this, "Confirmation", "Are you sure that you want to remove the selected trading account(s)?", MessageDialogStyle.AffirmativeAndNegative) != MessageDialogResult.Affirmative)
        return;
      ProgressDialogController dialogController = await this._dialogCoordinator.ShowProgressAsync(this, "Removing Account(s)", "Please wait...", true);
      CancellationTokenSource tokenSource = new CancellationTokenSource();
      // The first cancel request cancels the token; later clicks only reset the message.
      dialogController.Canceled += (sender, args) =>
      {
        dialogController.SetMessage("Canceling...");
        if (tokenSource.IsCancellationRequested)
          return;
        tokenSource.Cancel();
      };
      // Scales a 0–100 percentage to the 0–1 range SetProgress takes, clamping float overshoot;
      // with 3 accounts the steps are 33.33…, 66.66… and about 100.
      IProgress<double> progress = new Progress<double>(p =>
      {
        if (p > 100.0)
          p = 100.0;
        dialogController.SetProgress(p * 0.01);
      });
      double step = 100.0 / accounts.Length;
      double percentDone = 0.0;
      List<AccountModel> accountsRemoved = new List<AccountModel>();
      try
      {
        // Accounts no longer in Accounts are skipped without advancing progress. Cancellation is
        // checked after each removal, so the account being processed is always finished before the
        // loop stops.
        foreach (AccountModel account in accounts)
        {
          if (this.Accounts.Contains(account))
          {
            await this._accountsRepository.Remove(account);
            this.Accounts.Remove(account);
            this._accountsService.UnsubscribeFromSpot(account.Id);
            accountsRemoved.Add(account);
            percentDone += step;
            progress.Report(percentDone);
            if (!dialogController.IsCanceled)
            {
              if (!tokenSource.Token.IsCancellationRequested)
                continue;
            }
            break;
          }
        }
      }
      finally
      {
        if (dialogController.IsOpen)
          await dialogController.CloseAsync();
      }
      // Publishes only the accounts actually removed, including a partial set after cancelling,
      // and does so after the dialog has closed.
      this._eventAggregator.GetEvent<AccountsRemovedEvent>().Publish(accountsRemoved);
    }

    private bool IsAnyAccountSelected() => this.SelectedAccounts != null && this.SelectedAccounts.Any<AccountModel>();

    private void SelectAllAccounts()
    {
      this.SelectedAccounts.Clear();
      this.SelectedAccounts.AddRange(this.Accounts);
    }

    private void ClearAccountsSelection() => this.SelectedAccounts.Clear();

    /// <summary>
    /// An empty search or a non-AccountModel item passes. Otherwise the item is shown if the text
    /// is a case-insensitive substring of the number, type, a category name, broker, deposit asset
    /// name or user id; "12" matches account 51234 or user 1200.
    /// </summary>
    private bool FilterAccounts(object obj)
    {
      if (string.IsNullOrEmpty(this.SearchText) || !(obj is AccountModel account))
        return true;
      // When BrokerName is null, ?. yields null and the comparison is false rather than throwing;
      // the deposit asset check below works the same way.
      if (account.Number.ToString().IndexOf(this.SearchText, StringComparison.OrdinalIgnoreCase) >= 0 || account.Type.ToString().IndexOf(this.SearchText, StringComparison.OrdinalIgnoreCase) >= 0 || account.Categories.Any<CategoryModel>(category => category.Name.IndexOf(this.SearchText, StringComparison.OrdinalIgnoreCase) >= 0) || account.BrokerName?.IndexOf(this.SearchText, StringComparison.OrdinalIgnoreCase) >= 0)
        return true;
      return account.DepositAssetModel?.Name?.IndexOf(this.SearchText, StringComparison.OrdinalIgnoreCase) >= 0 || account.UserId.ToString().IndexOf(this.SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Only an OK result notifies bindings; any other result leaves the displayed colours as they
    /// were.
    /// </summary>
    private void ShowColumnsColorSettings() => this._dialogService.ShowColumnColorSettingsDialog(this.ColumnsSettings, "Accounts", dialogResult =>
    {
      if (dialogResult.Result != ButtonResult.OK)
        return;
      this.RaisePropertyChanged(nameof (ColumnsSettings));
    });

    private async void SyncSelectedAccounts()
    {
      // Works on a snapshot, so changing the selection during the sync does not affect the loop.
      AccountModel[] accounts = this.SelectedAccounts.ToArray<AccountModel>();
      ProgressDialogController dialogController = await this._dialogCoordinator.ShowProgressAsync(this, "Synchronizing Accounts", "Getting account data...", true);
      CancellationTokenSource tokenSource = new CancellationTokenSource();
      dialogController.Canceled += (sender, args) =>
      {
        dialogController.SetMessage("Canceling...");
        if (tokenSource.IsCancellationRequested)
          return;
        tokenSource.Cancel();
      };
      IProgress<double> progress = new Progress<double>(p =>
      {
        if (p > 100.0)
          p = 100.0;
        dialogController.SetProgress(p / 100.0);
      });
      // Same percentage scheme as removal: each account adds 100 divided by the number selected.
      double step = 100.0 / accounts.Count<AccountModel>();
      double percentDone = 0.0;
      try
      {
        foreach (AccountModel account in accounts)
        {
          // Cancellation is checked before each account, so an account already being synced
          // completes before the loop breaks.
          if (!dialogController.IsCanceled)
          {
            if (!tokenSource.Token.IsCancellationRequested)
            {
              // Each account is refetched from the platform and given the new balance and
              // symbols, then removed from the repository and added back, so a failed fetch leaves
              // it stored. Symbols are rebuilt with the account's own Id and Assets.
              Account accountModelById = await this._accountsService.GetAccountModelById(account.Id, false, true);
              account.Balance = accountModelById.Balance;
              account.Symbols = accountModelById.Symbols.Select<Symbol, SymbolModel>(symbol => SymbolModel.FromSymbol(symbol, account.Id, account.Assets)).ToList<SymbolModel>();
              await this._accountsRepository.Remove(account);
              await this._accountsRepository.Add(account);
              percentDone += step;
              progress.Report(percentDone);
              continue;
            }
          }
          break;
        }
        // Runs after the loop even when it stopped early, restoring categories on every snapshot
        // account that has a match in Accounts.
        this.SetAccountCategories(accounts);
      }
      catch (OperationCanceledException)
      {
      }
      finally
      {
        if (dialogController.IsOpen)
          await dialogController.CloseAsync();
      }
    }

    /// <summary>
    /// Returns false for an empty selection; a single inactive account disables the command.
    /// </summary>
    private bool SyncSelectedAccountsCanExecute()
    {
      if (this.SelectedAccounts != null && this.SelectedAccounts.Any<AccountModel>())
        return this.SelectedAccounts.All<AccountModel>(iAccount => iAccount.IsActive);
      return false;
    }

    /// <summary>
    /// Matches accounts by Id, not by equality, and copies the categories of the Accounts entry
    /// into a new collection, so the two accounts never share one category list.
    /// </summary>
    private void SetAccountCategories(AccountModel[] accounts)
    {
      foreach (AccountModel account in this.Accounts)
      {
        AccountModel accountModel = accounts.FirstOrDefault<AccountModel>(iAccount => iAccount.Id == account.Id);
        if (accountModel != null)
          accountModel.Categories = new ObservableCollection<CategoryModel>(account.Categories);
      }
    }

    /// <summary>
    /// Hands this same account instance to AccountView under the key "Account" in the main content
    /// region.
    /// </summary>
    private void OpenAccount(AccountModel account)
    {
      this._regionManager.RequestNavigate("Main.ContentRegion", "AccountView", new NavigationParameters()
      {
        {
          "Account",
          account
        }
      });
    }
  }
}
