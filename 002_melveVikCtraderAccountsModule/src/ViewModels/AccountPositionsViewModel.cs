/*
 * Twin of AccountPendingOrdersViewModel for open positions. It keeps the account's positions in
 * step with the trading accounts service, filters them by search text and closes them one at a
 * time, from the user's selection, or by the checked sides. On Loaded, the navigation parameters
 * supply the account and its model, the list is filled once, and then the view model subscribes to
 * order updates; Unloaded undoes all of that. Every close path asks for confirmation first, then
 * sends one close request per position, for its whole volume, while a progress dialog is shown.
 */
using melveVik.CtraderAccountsModule.Enums;
using melveVik.CtraderAccountsModule.Factories;
using melveVik.CtraderAccountsModule.Models;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Helpers;
using MahApps.Metro.Controls.Dialogs;
using NetUtility;
using OpenAPI;
using OpenAPI.Models;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace melveVik.CtraderAccountsModule.ViewModels
{
  /// <summary>
  /// Loaded and Unloaded are the ViewModelBase hooks, and NavigationContext supplies the
  /// parameters. The commands are bound from the view.
  /// </summary>
  public class AccountPositionsViewModel : ViewModelBase
  {
    /// <summary>
    /// The checked close types, each held once, in the order they were checked. That order is the
    /// order of the text output.
    /// </summary>
    private readonly List<PositionCloseType> _selectedPositionCloseTypes = new List<PositionCloseType>();
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly IOpenApiService _apiService;
    private readonly ITradingAccountsService _accountsService;
    /// <summary>
    /// Default view over Positions, filtered by FilterPositions. It must be refreshed when
    /// SearchText changes.
    /// </summary>
    private readonly ICollectionView _positionsCollectionView;
    private Account _account;
    private AccountModel _accountModel;
    private string _selectedPositionCloseTypesTextOutput;
    private bool _isPositionCloseTypesPopupOpen;
    private string _searchText;
    public DelegateCommand<PositionModel> ClosePositionCommand { get; }
    public DelegateCommand<object> PositionCloseTypeCheckedCommand { get; }
    public DelegateCommand<object> PositionCloseTypeUncheckedCommand { get; }
    public DelegateCommand ClosePositionsCommand { get; }
    public DelegateCommand CloseSelectedPositionsCommand { get; }
    public DelegateCommand ShowPositionCloseTypesCommand { get; }
    public ObservableCollection<PositionModel> SelectedPositions { get; }
    public ObservableCollection<PositionModel> Positions { get; }

    public string SearchText
    {
      get => _searchText;
      set
      {
        SetProperty(ref _searchText, value);
        // The filter reads SearchText, and the view does not re-run it on its own. Without
        // Refresh, the visible rows would keep matching the old text.
        _positionsCollectionView.Refresh();
      }
    }

    public string SelectedPositionCloseTypesTextOutput
    {
      get => _selectedPositionCloseTypesTextOutput;
      set => SetProperty(ref _selectedPositionCloseTypesTextOutput, value);
    }

    public bool IsPositionCloseTypesPopupOpen
    {
      get => _isPositionCloseTypesPopupOpen;
      set => SetProperty(ref _isPositionCloseTypesPopupOpen, value);
    }

    public AccountPositionsViewModel(CustomDialogCoordinator dialogCoordinator, IOpenApiService apiService, ITradingAccountsService accountsService)
    {
      _dialogCoordinator = dialogCoordinator;
      _apiService = apiService;
      _accountsService = accountsService;
      Positions = new ObservableCollection<PositionModel>();
      _positionsCollectionView = CollectionViewSource.GetDefaultView(Positions);
      _positionsCollectionView.Filter = FilterPositions;
      SelectedPositions = new ObservableCollection<PositionModel>();
      // ObservesProperty on CloseSelectedPositionsCommand only hears PropertyChanged for
      // SelectedPositions. Raising it on each collection change is what re-evaluates whether Close
      // Selected can execute.
      SelectedPositions.CollectionChanged += (sender, args) => RaisePropertyChanged(nameof(SelectedPositions));
      ClosePositionCommand = new DelegateCommand<PositionModel>(ClosePosition);
      ShowPositionCloseTypesCommand = new DelegateCommand(() => IsPositionCloseTypesPopupOpen = !IsPositionCloseTypesPopupOpen);
      PositionCloseTypeCheckedCommand = new DelegateCommand<object>(PositionCloseTypeChecked);
      PositionCloseTypeUncheckedCommand = new DelegateCommand<object>(PositionCloseTypeUnchecked);
      ClosePositionsCommand = new DelegateCommand(ClosePositions);
      CloseSelectedPositionsCommand = new DelegateCommand(CloseSelectedPositions, () => SelectedPositions.Any()).ObservesProperty(() => SelectedPositions);
    }

    protected override void Loaded()
    {
      // as yields null for a missing or wrongly typed value. If either value is null, the view
      // model stays empty and never subscribes.
      _account = NavigationContext.Parameters["Account"] as Account;
      _accountModel = NavigationContext.Parameters["AccountModel"] as AccountModel;

      if (_account == null || _accountModel == null)
        return;

      // Fills the list once directly, then subscribes so later updates keep it in step.
      OnAccountOrdersUpdated(_account);
      _accountsService.AccountOrdersUpdated += OnAccountOrdersUpdated;
    }

    protected override void Unloaded()
    {
      // Unsubscribes first so no later update refills the list. Nulling _account also makes a
      // handler that is already running return at its first check.
      _accountsService.AccountOrdersUpdated -= OnAccountOrdersUpdated;
      _account = null;
      Positions.Clear();
      SelectedPositions.Clear();
    }

    /// <summary>
    /// Reconciles Positions with the account. For example, with rows {1, 2} and an update holding
    /// {2, 3}, row 1 is removed, row 2 is updated in place and row 3 is added. Being async void,
    /// any exception here is not returned to the raiser.
    /// </summary>
    private async void OnAccountOrdersUpdated(Account account)
    {
      if (_account == null || _account.Id != account.Id)
        return;

      // Each position's SymbolId must appear in _accountModel.Symbols, since First throws when no
      // symbol matches.
      var positionsUpdate = account.GetPositions().Select(position => PositionFactory.GetPositionModel(position, _accountModel.Symbols.First(iSymbol => iSymbol.Id == position.TradeData.SymbolId))).ToArray();

      // Iterates over a snapshot because removals change Positions during the loop.
      foreach (var oldPosition in Positions.ToArray())
      {
        var newPosition = positionsUpdate.FirstOrDefault(iPosition => iPosition.Id == oldPosition.Id);

        if (newPosition == null)
        {
          // Changes to the bound collection are sent to the UI thread through the dispatcher.
          await Application.Current.Dispatcher.InvokeAsync(() => Positions.Remove(oldPosition));
          continue;
        }

        oldPosition.Update(newPosition);
      }

      // Contains uses the Id equality of PositionModel, so only positions with unseen Ids are
      // selected here.
      var newPositions = positionsUpdate.Where(iPosition => !Positions.Contains(iPosition)).ToList();

      if (!newPositions.Any())
        return;

      // Checked again inside the dispatcher call, because another update may have added the same
      // positions while this one awaited.
      await Application.Current.Dispatcher.InvokeAsync(() => Positions.AddRange(newPositions.Where(iPosition => !Positions.Contains(iPosition)).ToList()));
    }

    private bool FilterPositions(object obj)
    {
      // An empty search, or an item that is not a position, always passes the filter.
      if (string.IsNullOrEmpty(SearchText) || obj is not PositionModel position)
        return true;

      var stringComparison = StringComparison.OrdinalIgnoreCase;

      // Case-insensitive substring match. For example, the text bu matches any position whose side
      // prints as Buy.
      return position.Symbol.Name.IndexOf(SearchText, stringComparison) >= 0 ||
             position.TradeData.Label.IndexOf(SearchText, stringComparison) >= 0 ||
             position.TradeData.TradeSide.ToString().IndexOf(SearchText, stringComparison) >= 0;
    }

    private async void ClosePosition(PositionModel position)
    {
      if (await GetUserConfirmationForClosingPositions() == false)
        return;

      await RequestPositionsClosing(new[] { position });
    }

    /// <summary>
    /// The view passes a boxed PositionCloseType, and the cast throws for anything else. The text
    /// is rebuilt only when the list actually changes.
    /// </summary>
    private void PositionCloseTypeChecked(object positionCloseTypeObject)
    {
      var positionCloseType = (PositionCloseType)positionCloseTypeObject;

      if (!_selectedPositionCloseTypes.Contains(positionCloseType))
      {
        _selectedPositionCloseTypes.Add(positionCloseType);
        UpdatePositionCloseTypesTextOutput();
      }
    }

    private void PositionCloseTypeUnchecked(object positionCloseTypeObject)
    {
      // Remove returns false for a type that was not checked, and then the text is left as it is.
      if (_selectedPositionCloseTypes.Remove((PositionCloseType)positionCloseTypeObject))
        UpdatePositionCloseTypesTextOutput();
    }

    private void UpdatePositionCloseTypesTextOutput()
    {
      // Enum descriptions joined by a comma and a space, in checking order.
      SelectedPositionCloseTypesTextOutput = string.Join(", ", _selectedPositionCloseTypes.Select(iType => iType.GetEnumDescription()));
    }

    private async void ClosePositions()
    {
      // Checked before the confirmation dialog, so the user is never asked to confirm an empty
      // choice.
      if (_selectedPositionCloseTypes.Any() == false)
      {
        await _dialogCoordinator.ShowMessageAsync(this, "Error", "Please select position close type(s)");
        return;
      }

      if (await GetUserConfirmationForClosingPositions() == false)
        return;

      // A position matches when its side is checked; hidden rows of the search filter count too.
      var positionsToClose = Positions.Where(position =>
        (position.TradeData.TradeSide == ProtoOATradeSide.Buy && _selectedPositionCloseTypes.Contains(PositionCloseType.Buy)) ||
        (position.TradeData.TradeSide == ProtoOATradeSide.Sell && _selectedPositionCloseTypes.Contains(PositionCloseType.Sell))).ToArray();

      if (positionsToClose.Any())
        await RequestPositionsClosing(positionsToClose);
      else
        await _dialogCoordinator.ShowMessageAsync(this, "Positions Not Found", "Couldn't find any matching position to close");
    }

    /// <summary>
    /// True only for Yes. No gives false.
    /// </summary>
    private async Task<bool> GetUserConfirmationForClosingPositions()
    {
      var result = await _dialogCoordinator.ShowMessageAsync(this, "Confirm", "Are you sure about closing the selected position(s)?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings() { AffirmativeButtonText = "Yes", NegativeButtonText = "No" });
      return result == MessageDialogResult.Affirmative;
    }

    private async Task RequestPositionsClosing(PositionModel[] positions)
    {
      // With nothing to close, no progress dialog or result message appears.
      if (!positions.Any())
        return;

      var dialogController = await _dialogCoordinator.ShowProgressAsync(this, "Closing Position(s)", "Please wait...");
      // Each sent request advances the progress by an equal share: 4 positions give 0.25 each.
      // Math.Min keeps floating-point sums, such as three additions of 1/3, from passing 1.
      var progressStep = (double)1 / positions.Length;
      var currentProgress = (double)0;

      foreach (var position in positions)
      {
        // Asks to close the whole position, using the volume held in its trade data. Requests are
        // sent one after another, each awaited before the next.
        var request = new ProtoOAClosePositionReq
        {
          CtidTraderAccountId = _account.Id,
          PositionId = position.Id,
          Volume = position.TradeData.Volume
        };

        await _apiService.SendMessage(request, request.PayloadType, _account.IsLive);
        currentProgress += progressStep;
        dialogController.SetProgress(Math.Min(currentProgress, 1));
      }

      // Closing a progress dialog that is no longer open throws, so it is closed only while open.
      if (dialogController.IsOpen)
        await dialogController.CloseAsync();

      // The list itself changes only when the account's orders update arrives.
      await _dialogCoordinator.ShowMessageAsync(this, "Position(s) Closing Result", "Closing request for position(s) have been sent");
    }

    private async void CloseSelectedPositions()
    {
      // Snapshotted before the confirmation dialog, so the rows selected when the command ran are
      // the ones closed, even if the selection changes while the dialog is open.
      var positionsToClose = SelectedPositions.ToArray();

      if (await GetUserConfirmationForClosingPositions() == false)
        return;

      await RequestPositionsClosing(positionsToClose);
    }
  }
}
