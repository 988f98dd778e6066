/*
 * Keeps a list of an account's pending limit, stop and stop-limit orders in step with the trading
 * accounts service. It filters that list by search text and cancels orders through the Open API
 * service, one at a time, from the user's selection, or by checked side and type criteria. On
 * Loaded, the navigation parameters supply the account and its model, the list is filled once, and
 * then the view model subscribes to order updates; Unloaded undoes all of that. Every cancel path
 * asks for confirmation first, then sends one request per order while a progress dialog is shown.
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
using Prism.Events;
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
  public class AccountPendingOrdersViewModel : ViewModelBase
  {
    /// <summary>
    /// Holds the checked cancel types in the order they were checked; the checked handler never
    /// adds a duplicate.
    /// </summary>
    private readonly List<OrderCancelType> _selectedOrderCancelTypes = new List<OrderCancelType>();
    private readonly IEventAggregator _eventAggregator;
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly IOpenApiService _apiService;
    private readonly ITradingAccountsService _accountsService;
    private readonly ICollectionView _ordersCollectionView;
    private Account _account;
    private AccountModel _accountModel;
    private string _selectedOrderCancelTypesTextOutput;
    private bool _isOrderCancelTypesPopupOpen;
    private string _searchText;
    public DelegateCommand<PendingOrderModel> CancelOrderCommand { get; set; }
    public DelegateCommand<object> OrderCancelTypeCheckedCommand { get; set; }
    public DelegateCommand<object> OrderCancelTypeUncheckedCommand { get; set; }
    public DelegateCommand CancelOrdersCommand { get; set; }
    public DelegateCommand CancelSelectedOrdersCommand { get; set; }
    public DelegateCommand ShowOrderCancelTypesCommand { get; set; }
    public ObservableCollection<PendingOrderModel> SelectedOrders { get; }
    public ObservableCollection<PendingOrderModel> Orders { get; }

    public string SearchText
    {
      get => _searchText;
      set
      {
        SetProperty(ref _searchText, value);
        // Refresh runs FilterOrders again over every order, so the visible list follows each
        // keystroke.
        _ordersCollectionView.Refresh();
      }
    }

    public string SelectedOrderCancelTypesTextOutput
    {
      get => _selectedOrderCancelTypesTextOutput;
      set => SetProperty(ref _selectedOrderCancelTypesTextOutput, value);
    }

    public bool IsOrderCancelTypesPopupOpen
    {
      get => _isOrderCancelTypesPopupOpen;
      set => SetProperty(ref _isOrderCancelTypesPopupOpen, value);
    }

    public AccountPendingOrdersViewModel(IEventAggregator eventAggregator, CustomDialogCoordinator dialogCoordinator, IOpenApiService apiService, ITradingAccountsService accountsService)
    {
      _eventAggregator = eventAggregator;
      _dialogCoordinator = dialogCoordinator;
      _apiService = apiService;
      _accountsService = accountsService;
      Orders = new ObservableCollection<PendingOrderModel>();
      _ordersCollectionView = CollectionViewSource.GetDefaultView(Orders);
      _ordersCollectionView.Filter = FilterOrders;
      SelectedOrders = new ObservableCollection<PendingOrderModel>();
      // CancelSelectedOrdersCommand observes the SelectedOrders property, so adding or removing
      // items must raise that property's change for the command's enabled state to be
      // re-evaluated.
      SelectedOrders.CollectionChanged += (sender, args) =>
      {
        RaisePropertyChanged(nameof(SelectedOrders));
      };
      CancelOrderCommand = new DelegateCommand<PendingOrderModel>(CancelOrder);
      ShowOrderCancelTypesCommand = new DelegateCommand(ShowOrderCancelTypes);
      OrderCancelTypeCheckedCommand = new DelegateCommand<object>(OrderCancelTypeChecked);
      OrderCancelTypeUncheckedCommand = new DelegateCommand<object>(OrderCancelTypeUnchecked);
      CancelOrdersCommand = new DelegateCommand(CancelOrders);
      // The command stays disabled while nothing is selected.
      CancelSelectedOrdersCommand = new DelegateCommand(CancelSelectedOrders, () => SelectedOrders != null && SelectedOrders.Any()).ObservesProperty(() => SelectedOrders);
    }

    protected override void Loaded()
    {
      _account = NavigationContext.Parameters["Account"] as Account;
      _accountModel = NavigationContext.Parameters["AccountModel"] as AccountModel;

      // If either navigation parameter is missing, nothing is loaded and no update handler is
      // attached.
      if (_account == null || _accountModel == null)
        return;

      // The initial sync runs before subscribing, so the list is filled even if no update event
      // ever arrives.
      OnAccountOrdersUpdated(_account);
      _accountsService.AccountOrdersUpdated += OnAccountOrdersUpdated;
    }

    protected override void Unloaded()
    {
      _accountsService.AccountOrdersUpdated -= OnAccountOrdersUpdated;
      // Clearing the account makes any later update call return at the id check in
      // OnAccountOrdersUpdated.
      _account = null;
      Orders.Clear();
      SelectedOrders.Clear();
    }

    private async void OnAccountOrdersUpdated(Account account)
    {
      // Updates for other accounts are ignored, since the service raises one event for all
      // accounts.
      if (_account == null || _account.Id != account.Id)
        return;

      // Every order's symbol id must be among the account model's symbols, because First needs a
      // match.
      var updatedOrders = account.GetOrders().Select(order => PendingOrderFactory.GetPendingOrderModel(order, _accountModel.Symbols.First(iSymbol => iSymbol.Id == order.TradeData.SymbolId))).ToArray();
      var ordersUpdate = updatedOrders.Where(iOrder => iOrder.Type == ProtoOAOrderType.Limit || iOrder.Type == ProtoOAOrderType.Stop || iOrder.Type == ProtoOAOrderType.StopLimit).ToArray();
      // Iterates a snapshot, because the loop removes items from Orders.
      var localOrdersCopy = Orders.ToArray();

      foreach (var oldOrder in localOrdersCopy)
      {
        var newOrder = ordersUpdate.FirstOrDefault(iOrder => iOrder.Id == oldOrder.Id);

        if (newOrder == null)
        {
          await Application.Current.Dispatcher.InvokeAsync(() => Orders.Remove(oldOrder));
          continue;
        }

        // Surviving orders are updated in place, so the same instances stay bound and selected.
        oldOrder.Update(newOrder);
      }

      // Orders.Contains uses PendingOrderModel's equality to decide which incoming orders are not
      // yet listed.
      var newOrders = ordersUpdate.Where(iOrder => !Orders.Contains(iOrder)).ToList();

      if (!newOrders.Any())
        return;

      // Collection changes go through the application dispatcher, so the bound collection is
      // changed on the UI thread; the add checks again there, so an update running alongside
      // cannot list an order twice.
      await Application.Current.Dispatcher.InvokeAsync(() => Orders.AddRange(newOrders.Where(iOrder => !Orders.Contains(iOrder)).ToList()));
    }

    private bool FilterOrders(object obj)
    {
      // An empty search shows every order.
      if (string.IsNullOrEmpty(SearchText))
        return true;

      if (obj is not PendingOrderModel order)
        return true;

      var stringComparison = StringComparison.OrdinalIgnoreCase;
      // The search looks at the symbol name, the label, the side and the order type, and ignores
      // case; "limit", for example, matches both Limit and StopLimit orders because it is a
      // substring test.
      var symbol = _account.Symbols.First(symbol => symbol.Id == order.TradeData.SymbolId);

      if (symbol.Name.IndexOf(SearchText, stringComparison) >= 0)
        return true;

      if (order.TradeData.Label.IndexOf(SearchText, stringComparison) >= 0)
        return true;

      if (order.TradeData.TradeSide.ToString().IndexOf(SearchText, stringComparison) >= 0)
        return true;

      return order.Type.ToString().IndexOf(SearchText, stringComparison) >= 0;
    }

    private async void CancelOrder(PendingOrderModel order)
    {
      if (await GetUserConfirmationForCancelingOrders() == false)
        return;

      await RequestOrdersCancelation(new PendingOrderModel[] { order });
    }

    private void ShowOrderCancelTypes()
    {
      // Each call flips the popup, so one button both opens and closes it.
      IsOrderCancelTypesPopupOpen = !IsOrderCancelTypesPopupOpen;
    }

    private void OrderCancelTypeChecked(object orderCancelTypeObject)
    {
      // The command parameter must be an OrderCancelType, otherwise the cast throws.
      var orderCancelType = (OrderCancelType)orderCancelTypeObject;

      if (!_selectedOrderCancelTypes.Contains(orderCancelType))
      {
        _selectedOrderCancelTypes.Add(orderCancelType);
        UpdateOrderCancelTypesTextOutput();
      }
    }

    private void OrderCancelTypeUnchecked(object orderCancelTypeObject)
    {
      var orderCancelType = (OrderCancelType)orderCancelTypeObject;

      if (_selectedOrderCancelTypes.Contains(orderCancelType))
      {
        _selectedOrderCancelTypes.Remove(orderCancelType);
        UpdateOrderCancelTypesTextOutput();
      }
    }

    private void UpdateOrderCancelTypesTextOutput()
    {
      // Rebuilds the text from scratch, joining the descriptions with ", " in check order;
      // checking Sell and then Stop gives the Sell description, a comma, then the Stop
      // description.
      SelectedOrderCancelTypesTextOutput = string.Empty;

      foreach (var orderCancelType in _selectedOrderCancelTypes)
      {
        var description = orderCancelType.GetEnumDescription();

        if (!string.IsNullOrEmpty(SelectedOrderCancelTypesTextOutput))
          SelectedOrderCancelTypesTextOutput += ", " + description;
        else
          SelectedOrderCancelTypesTextOutput = description;
      }
    }

    private async void CancelOrders()
    {
      // With no criteria checked, an error is shown and nothing is cancelled.
      if (_selectedOrderCancelTypes.Any() == false)
      {
        await _dialogCoordinator.ShowMessageAsync(this, "Error", "Please select order cancel type(s)");
        return;
      }

      if (await GetUserConfirmationForCancelingOrders() == false)
        return;

      var ordersToCancel = new List<PendingOrderModel>();

      // Tests every listed order against the criteria, including orders the search filter
      // currently hides.
      foreach (var order in Orders.ToList())
      {
        if (DoesOrderMeetCancelTypes(order))
          ordersToCancel.Add(order);
      }

      if (ordersToCancel.Any())
        await RequestOrdersCancelation(ordersToCancel.ToArray());
      else
        await _dialogCoordinator.ShowMessageAsync(this, "Orders Not Found", "Couldn't find any matching order to cancel");
    }

    private bool DoesOrderMeetCancelTypes(PendingOrderModel order)
    {
      // An order matches when its side is checked or no side is checked, and its type is checked
      // or no type is checked. With Buy and Stop checked, a Buy Stop matches, while a Sell Stop
      // and a Buy Limit do not. With only Limit checked, Limit orders on both sides match.
      if (((order.TradeData.TradeSide == ProtoOATradeSide.Buy && _selectedOrderCancelTypes.Contains(OrderCancelType.Buy)) || (order.TradeData.TradeSide == ProtoOATradeSide.Sell && _selectedOrderCancelTypes.Contains(OrderCancelType.Sell)) || (!_selectedOrderCancelTypes.Contains(OrderCancelType.Buy) && !_selectedOrderCancelTypes.Contains(OrderCancelType.Sell))) &&
          ((order.Type == ProtoOAOrderType.Limit && _selectedOrderCancelTypes.Contains(OrderCancelType.Limit)) || (order.Type == ProtoOAOrderType.Stop && _selectedOrderCancelTypes.Contains(OrderCancelType.Stop)) || (order.Type == ProtoOAOrderType.StopLimit && _selectedOrderCancelTypes.Contains(OrderCancelType.StopLimit)) ||
          (!_selectedOrderCancelTypes.Contains(OrderCancelType.Limit) && !_selectedOrderCancelTypes.Contains(OrderCancelType.Stop) && !_selectedOrderCancelTypes.Contains(OrderCancelType.StopLimit))))
      {
        return true;
      }

      return false;
    }

    private async Task<bool> GetUserConfirmationForCancelingOrders()
    {
      var result = await _dialogCoordinator.ShowMessageAsync(this, "Confirm", "Are you sure about canceling the selected order(s)?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings() { AffirmativeButtonText = "Yes", NegativeButtonText = "No" });
      // Only the Yes button confirms; any other result counts as a refusal.
      return result == MessageDialogResult.Affirmative;
    }

    private async Task RequestOrdersCancelation(PendingOrderModel[] orders)
    {
      // Returning early on an empty array also keeps the progress step below from dividing by
      // zero.
      if (!orders.Any())
        return;

      var dialogController = await _dialogCoordinator.ShowProgressAsync(this, "Canceling Order(s)", "Please wait...");
      // Each order advances the bar by an equal share; with 4 orders the step is 0.25, and the bar
      // reaches 1.0 after the last request.
      var progressStep = (double)1 / orders.Length;
      var currentProgress = (double)0;

      foreach (var order in orders)
      {
        // Requests are awaited one after another, so the progress moves only as each request
        // completes.
        await _apiService.CancelOrder(order.Id, _account.Id, _account.IsLive);
        currentProgress += progressStep;
        dialogController.SetProgress(Math.Min(currentProgress, 1));
      }

      if (dialogController.IsOpen)
        await dialogController.CloseAsync();

      // The message reports that requests were sent; the list itself changes only when the
      // account's orders update arrives.
      await _dialogCoordinator.ShowMessageAsync(this, "Order(s) Cancelation Result", "Cancelation request for order(s) have been sent");
    }

    private async void CancelSelectedOrders()
    {
      // The selection is copied before the confirmation dialog, so the orders that get cancelled
      // are the ones selected when the command ran.
      var ordersToCancel = SelectedOrders.ToArray();

      if (await GetUserConfirmationForCancelingOrders() == false)
        return;

      await RequestOrdersCancelation(ordersToCancel);
    }
  }
}
