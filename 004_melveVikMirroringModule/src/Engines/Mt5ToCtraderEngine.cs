/*
 * Mirrors a MetaTrader master account onto cTrader slave accounts. TryStart loads each slave
 * account's stored model and token, connects to the master's local port and starts a listener. The
 * listener's first snapshot rebuilds and syncs every slave's mirror-order map, and later open,
 * modify and close notifications go out to every slave as cTrader create, amend, close or cancel
 * requests. Execution events from the live and demo streams come back through
 * SlaveAccountExecutionStream_Handler, which fills in or drops the slave side of each mirror
 * entry, and the waits in the modify, cancel and close paths depend on that. A one-second timer
 * closes everything on accounts that fall to their minimum equity, and TryStop tears it all down.
 */
using melveVik.CtraderAccountsModule.Extensions;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Engines;
using melveVik.MirroringModule.Extensions;
using melveVik.MirroringModule.Factories;
using melveVik.MirroringModule.Helpers;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.SymbolMappings;
using melveVik.MirroringModule.Utils;
using melveVik.Services.Data.Core;
using Google.Protobuf;
using OpenAPI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;

namespace melveVik.MirroringModule.Engines
{
    /// <summary>
    /// Runs one Mt5ToCtraderProfile. IsRunning gates every entry point, and _slaveAccounts is
    /// filled by SetSlaveAccounts on start and emptied by TryStop, so a stopped engine mirrors
    /// nothing.
    /// </summary>
    public class Mt5ToCtraderEngine : IEngine
    {
        private readonly IOpenApiService _apiService;
        private readonly ITradingAccountsService _accountsService;
        private readonly Mt5ToCtraderProfile _profile;
        private readonly IEntityRepository<AccountModel> _accountsRepository;
        private readonly IEntityRepository<ProfileModel> _profilesRepository;
        /// <summary>
        /// Slave accounts being mirrored, keyed by their cTrader account id. Each holds a
        /// MirrorOrders map from master ticket to mirror entry. That map is read and changed from
        /// listener callbacks, execution-stream callbacks and the equity timer.
        /// </summary>
        private readonly ConcurrentDictionary<long, MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount> _slaveAccounts;
        private MetaTraderAccountClient _client;
        private MetaTraderAccountListener _listener;
        private IDisposable _liveClientExecutionEventDisposable;
        private IDisposable _demoClientExecutionEventDisposable;
        /// <summary>
        /// Set only while TryRestart runs its stop/start pair, so a second restart request made
        /// meanwhile returns false instead of interleaving.
        /// </summary>
        private bool _isRestarting;
        /// <summary>
        /// Created only when some slave has a minimum equity. It does not auto-reset, and its
        /// handler restarts it after each tick.
        /// </summary>
        private System.Timers.Timer _minEquityCheckerTimer;

        public Mt5ToCtraderEngine(Mt5ToCtraderProfile profile,
                                  IEntityRepository<AccountModel> accountsRepository,
                                  IEntityRepository<ProfileModel> profilesRepository,
                                  IOpenApiService apiService,
                                  ITradingAccountsService accountsService)
        {
            _profile = profile;
            _accountsRepository = accountsRepository;
            _profilesRepository = profilesRepository;
            _apiService = apiService;
            _accountsService = accountsService;
            _slaveAccounts = new ConcurrentDictionary<long, MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount>();
        }

        #region Event Handlers

        /// <summary>
        /// Runs when the master connection drops. The IsRunning check ignores a drop that arrives
        /// after the engine has already stopped, so OnStop is raised once, with the reason, only
        /// for a live engine.
        /// </summary>
        private async void Client_OnDisconnectedEvent(MetaTraderAccountClient client)
        {
            if (IsRunning == false)
            {
                return;
            }

            await TryStop();
            OnStop?.Invoke(this, "Lost the connection with the Master EA");
        }

        /// <summary>
        /// Applies a cTrader execution event to its mirror entry. An event is dropped unless it
        /// carries an order, belongs to a mirrored slave account, has a label parsed as this
        /// profile's, and names a symbol the account knows.
        /// </summary>
        private void SlaveAccountExecutionStream_Handler(ProtoOAExecutionEvent executionEvent)
        {
            // A rejected request only raises OnError; no mirror entry is changed.
            if (executionEvent.HasErrorCode)
            {
                OnError?.Invoke(this, executionEvent.ErrorCode);
                return;
            }

            if (executionEvent.Order == null)
            {
                return;
            }

            if (_slaveAccounts.TryGetValue(executionEvent.CtidTraderAccountId, out var slaveAccount) == false)
            {
                return;
            }

            var labelInfo = CtraderOrderLabelModelFactory.GetOrderLabelInfo(executionEvent.Order.TradeData.Label);
            if (labelInfo == null || labelInfo.ProfileName != Profile.Name || slaveAccount == null)
            {
                return;
            }

            var symbol = slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == executionEvent.Order.TradeData.SymbolId);
            if (symbol == null)
            {
                return;
            }

            // The label id is the master ticket used as the map key. When no entry has that key,
            // the entries are searched for one whose slave position id equals
            // executionEvent.GetId().
            if ((slaveAccount.MirrorOrders.TryGetValue(labelInfo.Id, out var mirrorOrder) == false))
            {
                mirrorOrder = slaveAccount.MirrorOrders.Values.FirstOrDefault(iOrder => iOrder.SlaveOrder?.PositionId == executionEvent.GetId());
            }

            if (mirrorOrder == null)
            {
                return;
            }

            switch (executionEvent.ExecutionType)
            {
                // Accepted, replaced and fill events create the slave order on first sight with
                // Volume 0, so Update sets the real volume from the event. A non-zero volume is
                // what WaitForSlaveOrder polls for.
                case ProtoOAExecutionType.OrderAccepted:
                case ProtoOAExecutionType.OrderReplaced:
                case ProtoOAExecutionType.OrderPartialFill:
                case ProtoOAExecutionType.OrderFilled:
                    {
                        mirrorOrder.SlaveOrder ??= new CtraderOrderModel(executionEvent.Order) { Volume = 0 };
                        mirrorOrder.SlaveOrder.Update(executionEvent, symbol);

                        // Stop-loss/take-profit order events never remove the entry, because the
                        // position they protect still exists. Any other order whose volume is zero
                        // or below after the update is removed from the map.
                        if (executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit && mirrorOrder.SlaveOrder.Volume <= 0)
                        {
                            slaveAccount.MirrorOrders.TryRemove(labelInfo.Id, out mirrorOrder);
                        }
                    }
                    break;

                // Cancelling a protection order keeps the entry; cancelling anything else removes
                // it by its label id.
                case ProtoOAExecutionType.OrderCancelled:
                    if (executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
                    {
                        slaveAccount.MirrorOrders.TryRemove(labelInfo.Id, out mirrorOrder);
                    }
                    break;
            }
        }

        #endregion Event Handlers

        #region Properties

        public IProfile Profile => _profile;

        /// <summary>
        /// Set to true before any loading in TryStart, so a concurrent TryStart returns false at
        /// once.
        /// </summary>
        public bool IsRunning { get; private set; } = false;

        #endregion Properties

        #region Interface implementations

        /// <summary>
        /// Returns false if the engine is already running or a slave account can't be loaded. In
        /// the second case TryStop resets IsRunning. Slave accounts must be in _slaveAccounts
        /// before SubscribeToClients picks the live and demo streams.
        /// </summary>
        public async Task<bool> TryStart()
        {
            if (IsRunning == true)
            {
                return false;
            }

            // TryStop only acts while IsRunning is true, so the flag must be set here before the
            // failure path below calls it.
            IsRunning = true;
            if (await SetSlaveAccounts() == false)
            {
                await TryStop();
                return false;
            }

            // The port comes from the profile's master account; the Master EA is expected to
            // listen on it.
            _client = new MetaTraderAccountClient(_profile.RelationalMasterAccount.Port);
            _client.OnDisconnectedEvent += Client_OnDisconnectedEvent;

            try
            {
                // A socket failure stops the engine again and is rethrown as
                // InvalidOperationException with a message for the user and the original as the
                // inner exception.
                await _client.ConnectAsync();
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                await TryStop();
                throw new InvalidOperationException("Connection attempt to Master EA failed, please first run the Master EA on your MetaTrader terminal then try to start a MetaTrader to cTrader mirroring profile", ex);
            }

            // Symbol mappings are loaded from the slave accounts before any order handler is
            // attached.
            SymbolMappingsReaderWriter.SetMappings(_profile.RelationalSlaveAccounts);

            _listener = new MetaTraderAccountListener(_client);
            // The snapshot handler is hooked before Start, while the open, modify and close
            // handlers are hooked after it.
            _listener.OnOrdersReceived += Listener_OnOrdersReceived;
            _listener.OnException += Listener_OnException;

            SubscribeToClients();

            _listener.Start();
            _listener.OnOrdersOpened += Listener_OnOrdersOpened;
            _listener.OnOrdersModified += Listener_OnOrdersModified;
            _listener.OnOrdersClosed += Listener_OnOrdersClosed;

            // With AutoReset off and a one-second interval, each tick finishes all of its awaited
            // closes before the handler starts the timer again, so ticks never overlap.
            if (Profile.SlaveAccounts.Any(iSlaveAccount => iSlaveAccount.MinEquity > 0))
            {
                _minEquityCheckerTimer = new System.Timers.Timer()
                {
                    AutoReset = false,
                    Interval = TimeSpan.FromSeconds(1).TotalMilliseconds
                };

                _minEquityCheckerTimer.Elapsed += MinEquityCheckerTimer_Elapsed;
                _minEquityCheckerTimer.Start();
            }

            return true;
        }

        /// <summary>
        /// Runs on the thread pool and returns false when the engine is not running. Listener
        /// handlers are unhooked before the listener is disposed, so no order callback reaches a
        /// stopped engine.
        /// </summary>
        public Task<bool> TryStop()
        {
            return Task.Run(() =>
            {
                if (IsRunning == false)
                {
                    return false;
                }

                IsRunning = false;
                // A tick already running sees IsRunning false in its finally block and does not
                // restart the disposed timer.
                _minEquityCheckerTimer?.Dispose();

                if (_listener != null)
                {
                    _listener.OnOrdersReceived -= Listener_OnOrdersReceived;
                    _listener.OnException -= Listener_OnException;
                    _listener.OnOrdersOpened -= Listener_OnOrdersOpened;
                    _listener.OnOrdersModified -= Listener_OnOrdersModified;
                    _listener.OnOrdersClosed -= Listener_OnOrdersClosed;
                    _listener.Dispose();
                }

                if (_client != null)
                {
                    // Unhooked before disposal, so any later disconnect event from this client
                    // never reaches Client_OnDisconnectedEvent.
                    _client.OnDisconnectedEvent -= Client_OnDisconnectedEvent;
                    if (_client.IsDisposed == false)
                    {
                        _client.Dispose();
                    }
                }

                _liveClientExecutionEventDisposable?.Dispose();
                _demoClientExecutionEventDisposable?.Dispose();
                // The slave account objects keep their MirrorOrders, but SetSlaveAccounts clears
                // them on the next start.
                _slaveAccounts.Clear();
                return true;
            });
        }

        /// <summary>
        /// Only a running engine that is not already restarting is restarted. The result is
        /// TryStart's, and the finally block clears the flag even when TryStart throws because the
        /// Master EA can't be reached.
        /// </summary>
        public async Task<bool> TryRestart()
        {
            if (_isRestarting == true)
            {
                return false;
            }

            if (IsRunning == false)
            {
                return false;
            }

            _isRestarting = true;

            try
            {
                await TryStop();
                return await TryStart();
            }
            finally
            {
                _isRestarting = false;
            }
        }

        /// <summary>
        /// Runs when the connection comes back. If the start fails, the engine is stopped and
        /// OnStop reports the profile name and type.
        /// </summary>
        public async Task OnConnection()
        {
            if (await TryStart() == false)
            {
                await TryStop();
                OnStop?.Invoke(this, $"Couldn't start back the profile {Profile.Name} ({Profile.Type}) after" +
                                     " disconnection");

            }
        }

        /// <summary>
        /// Does nothing when the engine is already stopped.
        /// </summary>
        public async Task OnDisconnection()
        {
            if (IsRunning == false)
            {
                return;
            }

            await TryStop();
        }

        #endregion Interface implementations

        #region Events

        public event ErrorEventHandler OnError;

        public event ExceptionEventHandler OnException;

        public event StopEventHandler OnStop;

        #endregion Events

        #region Class Helpers

        /// <summary>
        /// Listener exceptions are forwarded with the engine as sender.
        /// </summary>
        private void Listener_OnException(MetaTraderAccountListener sender, Exception e)
        {
            OnException?.Invoke(this, e);
        }

        /// <summary>
        /// Handles only the first full snapshot of master orders. It unhooks itself at once, so
        /// later snapshots are ignored until a restart hooks it again. For each slave the mirror
        /// map is rebuilt from scratch, then open orders are synced before closed ones when each
        /// setting is on.
        /// </summary>
        private async void Listener_OnOrdersReceived(MetaTraderAccountListener sender, MetaTraderOrderModel[] orders)
        {
            _listener.OnOrdersReceived -= Listener_OnOrdersReceived;

            try
            {
                foreach (var (_, slaveAccount) in _slaveAccounts)
                {
                    slaveAccount.MirrorOrders.Clear();

                    // A failed fill is reported and only that account is skipped; the other slaves
                    // are still processed.
                    if (await FillSlaveAccountMirrorOrders(slaveAccount, orders) == false)
                    {
                        OnError?.Invoke(this, $"Couldn't fill the slave account {slaveAccount.AccountNumber} orders of profile {Profile.Name}");
                        continue;
                    }

                    // An account at its minimum equity keeps its rebuilt map but gets no new
                    // trades and no closes from the sync.
                    if (slaveAccount.IsMinEquityReached == true)
                    {
                        continue;
                    }

                    if (slaveAccount.SyncOpenOrders == true)
                    {
                        await SyncOpenOrders(slaveAccount, orders);
                    }

                    if (slaveAccount.SyncClosedOrders == true)
                    {
                        await SyncClosedOrders(slaveAccount, orders);
                    }
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Closed master orders are handled one at a time, each awaited across all slaves. Only
        /// symbols selected in the profile count, matched by name ignoring case. Market types close
        /// the slave position, pending types cancel the slave order, and other types are ignored.
        /// </summary>
        private async void Listener_OnOrdersClosed(object sender, MetaTraderOrderModel[] orders)
        {
            try
            {
                foreach (var order in orders)
                {
                    var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.Name.Equals(order.Symbol, StringComparison.OrdinalIgnoreCase));
                    if (copySymbol == null || copySymbol.IsSelected == false)
                    {
                        continue;
                    }

                    switch (order.Type)
                    {
                        case Enums.MetaTraderOrderType.BuyMarket:
                        case Enums.MetaTraderOrderType.SellMarket:

                            await CloseOrderOnSlaveAccounts(order);
                            break;

                        case Enums.MetaTraderOrderType.BuyLimit:
                        case Enums.MetaTraderOrderType.SellLimit:
                        case Enums.MetaTraderOrderType.BuyStop:
                        case Enums.MetaTraderOrderType.SellStop:
                        case Enums.MetaTraderOrderType.BuyStopLimit:
                        case Enums.MetaTraderOrderType.SellStopLimit:

                            await CancelOrderOnSlaveAccounts(order);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Handles modified master orders in turn, skipping symbols that are not selected in the
        /// profile.
        /// </summary>
        private async void Listener_OnOrdersModified(object sender, MetaTraderOrderModel[] orders)
        {
            try
            {
                foreach (var order in orders)
                {
                    var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.Name.Equals(order.Symbol, StringComparison.OrdinalIgnoreCase));
                    if (copySymbol == null || copySymbol.IsSelected == false)
                    {
                        continue;
                    }

                    await ModifyOrderOnSlaveAccounts(order, copySymbol);
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Handles newly opened master orders in turn. Every per-account filter is inside
        /// ExecuteOrderOnSlaveAccount.
        /// </summary>
        private async void Listener_OnOrdersOpened(object sender, MetaTraderOrderModel[] orders)
        {
            try
            {
                foreach (var order in orders)
                {
                    var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.Name.Equals(order.Symbol, StringComparison.OrdinalIgnoreCase));
                    if (copySymbol == null || copySymbol.IsSelected == false)
                    {
                        continue;
                    }

                    await ExecuteOrderOnSlaveAccounts(order, copySymbol);
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Accounts are handled one after another, so a slow request on one account delays the
        /// next.
        /// </summary>
        private async Task ExecuteOrderOnSlaveAccounts(MetaTraderOrderModel order, Mt5ToCtraderSymbol copySymbol)
        {
            foreach (var (_, slaveAccount) in _slaveAccounts)
            {
                await ExecuteOrderOnSlaveAccount(slaveAccount, order, copySymbol);
            }
        }

        /// <summary>
        /// Touches only slaves that are under their equity limit and already mirror the ticket.
        /// After waiting for the slave order, stop-loss and take-profit are worked out from the
        /// account's copy settings and rounded to the slave symbol's digits.
        /// </summary>
        private async Task ModifyOrderOnSlaveAccounts(MetaTraderOrderModel order, Mt5ToCtraderSymbol copySymbol)
        {
            foreach (var (_, slaveAccount) in _slaveAccounts)
            {
                if (slaveAccount.IsMinEquityReached == false &&
                    slaveAccount.MirrorOrders.TryGetValue(order.Ticket, out var mirrorOrder))
                {
                    if (slaveAccount.IsOrderTradeSideValid(order.TradeSide) == false)
                    {
                        continue;
                    }

                    await WaitForSlaveOrder(mirrorOrder);
                    
                    if (mirrorOrder.SlaveOrder == null ||
                        slaveAccount.IsOrderTypeValid(order.Type) == false)
                    {
                        continue;
                    }

                    var slaveSymbol = slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == mirrorOrder.SlaveOrder.SymbolId);
                    if (slaveSymbol == null)
                    {
                        continue;
                    }

                    // When copying is off for a side, its price is null and the amend request
                    // leaves that field unset.
                    var (doStopLossCopy, doTakeProfitCopy) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);
                    var stopLossPrice = doStopLossCopy == true ? order.GetStopLossInPrice(slaveAccount.ReverseTrading) : null;
                    var takeProfitPrice = doTakeProfitCopy == true ? order.GetTakeProfitInPrice(slaveAccount.ReverseTrading) : null;

                    if (stopLossPrice.HasValue == true)
                    {
                        stopLossPrice = Math.Round(stopLossPrice.Value, slaveSymbol.Digits);
                    }

                    if (takeProfitPrice.HasValue == true)
                    {
                        takeProfitPrice = Math.Round(takeProfitPrice.Value, slaveSymbol.Digits);
                    }

                    switch (order.Type)
                    {
                        case Enums.MetaTraderOrderType.BuyMarket:
                        case Enums.MetaTraderOrderType.SellMarket:

                            // A position id of zero means the slave fill hasn't been reported yet,
                            // so there is no position to amend or reduce.
                            if (mirrorOrder.SlaveOrder.PositionId == 0)
                            {
                                continue;
                            }

                            // These are nullable comparisons, so a side that changes to or from
                            // null also counts as a change. Only sides that have a value are
                            // written into the request.
                            if (stopLossPrice != mirrorOrder.SlaveOrder.StopLossInPrice || takeProfitPrice != mirrorOrder.SlaveOrder.TakeProfitInPrice)
                            {
                                var amendPositionSLTPReq = new ProtoOAAmendPositionSLTPReq()
                                {
                                    CtidTraderAccountId = slaveAccount.AccountId,
                                    PositionId = mirrorOrder.SlaveOrder.PositionId
                                };

                                if (stopLossPrice.HasValue == true)
                                {
                                    amendPositionSLTPReq.StopLoss = stopLossPrice.Value;
                                }

                                if (takeProfitPrice.HasValue == true)
                                {
                                    amendPositionSLTPReq.TakeProfit = takeProfitPrice.Value;
                                }

                                // IsAnythingToAmend is the last check, so a request that would
                                // change nothing on the slave symbol is never sent.
                                if (mirrorOrder.SlaveOrder.IsAnythingToAmend(amendPositionSLTPReq, slaveSymbol) == true)
                                {
                                    await _apiService.SendMessage(amendPositionSLTPReq, amendPositionSLTPReq.PayloadType, slaveAccount.Model.IsLive);
                                }
                            }

                            // Partial close of the master is copied as the same fraction. Example:
                            // PreviousVolume 1.0 and Volume 0.4 give (1.0 - 0.4) / 1.0 = 0.6, so a
                            // 100000-unit slave position closes 60000 units before
                            // NormalizeVolume.
                            if (order.Volume < order.PreviousVolume)
                            {
                                var volumeChangePercentage = (order.PreviousVolume - order.Volume) / order.PreviousVolume;
                                var slaveAccountVolumeToClose = slaveAccount.NormalizeVolume(Convert.ToInt64(mirrorOrder.SlaveOrder.Volume * volumeChangePercentage), slaveSymbol);
                                await ClosePosition(slaveAccount, slaveAccountVolumeToClose, mirrorOrder.SlaveOrder);
                            }

                            break;

                        // Stop-limit types have no case here, so changes to them are not copied.
                        case Enums.MetaTraderOrderType.BuyLimit:
                        case Enums.MetaTraderOrderType.SellLimit:
                        case Enums.MetaTraderOrderType.BuyStop:
                        case Enums.MetaTraderOrderType.SellStop:

                            // An order id of zero means the slave pending order hasn't been
                            // accepted yet.
                            if (mirrorOrder.SlaveOrder.OrderId == 0)
                            {
                                continue;
                            }

                            // The full target volume is worked out again from the master volume,
                            // not from the change since the last amend.
                            var amendOrderVolume = await slaveAccount.GetVolumeInUnits(order.Volume, order.Symbol, slaveSymbol, _accountsService, _client);

                            if (amendOrderVolume == null)
                            {
                                continue;
                            }

                            var amendOrderReq = new ProtoOAAmendOrderReq()
                            {
                                CtidTraderAccountId = slaveAccount.AccountId,
                                OrderId = mirrorOrder.SlaveOrder.OrderId,
                                Volume = amendOrderVolume.Value
                            };

                            if (stopLossPrice.HasValue == true)
                            {
                                amendOrderReq.StopLoss = stopLossPrice.Value;
                            }

                            if (takeProfitPrice.HasValue == true)
                            {
                                amendOrderReq.TakeProfit = takeProfitPrice.Value;
                            }

                            // The slave order's own cTrader type decides whether the master price
                            // goes into LimitPrice or StopPrice.
                            if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Limit)
                            {
                                amendOrderReq.LimitPrice = order.Price;
                            }
                            else if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Stop)
                            {
                                amendOrderReq.StopPrice = order.Price;
                            }

                            // An expiry is sent only when it is still in the future; a past or
                            // missing expiry leaves the field unset.
                            if (order.ExpiryTime != null)
                            {
                                if (order.ExpiryTime > DateTimeOffset.Now)
                                {
                                    amendOrderReq.ExpirationTimestamp = order.ExpiryTime.Value.ToUnixTimeMilliseconds();
                                }
                            }

                            if (mirrorOrder.SlaveOrder.IsAnythingToAmend(amendOrderReq, slaveSymbol) == true)
                            {
                                await _apiService.SendMessage(amendOrderReq, amendOrderReq.PayloadType, slaveAccount.Model.IsLive);
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Cancels the mirrored pending order on each slave that has the ticket. The entry stays in
        /// the map until the OrderCancelled execution event removes it.
        /// </summary>
        private async Task CancelOrderOnSlaveAccounts(MetaTraderOrderModel order)
        {
            foreach (var (_, slaveAccount) in _slaveAccounts)
            {
                if (slaveAccount.MirrorOrders.TryGetValue(order.Ticket, out var mirrorOrder))
                {
                    if (slaveAccount.IsOrderTradeSideValid(order.TradeSide) == false)
                    {
                        continue;
                    }

                    await WaitForSlaveOrder(mirrorOrder);

                    if (mirrorOrder.SlaveOrder == null ||
                        slaveAccount.IsOrderTypeValid(order.Type) == false)
                    {
                        continue;
                    }

                    if (mirrorOrder.SlaveOrder != null)
                    {
                        await CancelOrder(slaveAccount, mirrorOrder.SlaveOrder);
                        mirrorOrder = null;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the whole slave position for each slave that mirrors the ticket. The entry is
        /// removed later, when the execution event reports zero volume.
        /// </summary>
        private async Task CloseOrderOnSlaveAccounts(MetaTraderOrderModel order)
        {
            foreach (var (_, slaveAccount) in _slaveAccounts)
            {
                if (slaveAccount.MirrorOrders.TryGetValue(order.Ticket, out var mirrorOrder))
                {
                    if (slaveAccount.IsOrderTradeSideValid(order.TradeSide) == false)
                    {
                        continue;
                    }

                    await WaitForSlaveOrder(mirrorOrder);
                    // The symbol is looked up only when the slave order exists; the check below
                    // skips the account if it is still missing after the wait.
                    var symbol = mirrorOrder.SlaveOrder == null ? null : slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == mirrorOrder.SlaveOrder.SymbolId);

                    if (mirrorOrder.SlaveOrder == null ||
                        symbol == null ||
                        slaveAccount.IsOrderTypeValid(order.Type) == false)
                    {
                        continue;
                    }

                    await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume, mirrorOrder.SlaveOrder);
                }
            }
        }

        /// <summary>
        /// Runs after the snapshot rebuild. For each selected master order, any entry whose
        /// MasterOrder equals it is passed on, so ExecuteOrderOnSlaveAccount can reconcile that
        /// entry instead of opening a second copy.
        /// </summary>
        private async Task SyncOpenOrders(MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount slaveAccount, MetaTraderOrderModel[] orders)
        {
            foreach (var order in orders)
            {
                var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.Name.Equals(order.Symbol, StringComparison.OrdinalIgnoreCase));
                if (copySymbol == null || copySymbol.IsSelected == false)
                {
                    continue;
                }

                var mirrorOrder = slaveAccount.MirrorOrders.Values.FirstOrDefault(iOrder => iOrder.MasterOrder == order);
                await ExecuteOrderOnSlaveAccount(slaveAccount, order, copySymbol, mirrorOrder);
            }
        }

        /// <summary>
        /// Closes or cancels slave orders left behind while disconnected. These are entries whose
        /// slave label names this profile (ignoring case) but whose label id matches no ticket in
        /// the master snapshot. Positions are closed in full and pending orders cancelled.
        /// </summary>
        private async Task SyncClosedOrders(MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount slaveAccount, MetaTraderOrderModel[] orders)
        {
            foreach (var (_, mirrorOrder) in slaveAccount.MirrorOrders)
            {
                if ((mirrorOrder.SlaveOrder != null) &&
                    (mirrorOrder.SlaveOrder.TradeData.HasLabel == true))
                {
                    var labelInfo = CtraderOrderLabelModelFactory.GetOrderLabelInfo(mirrorOrder.SlaveOrder.TradeData.Label);
                    if (labelInfo.ProfileName.Equals(Profile.Name, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        var hasMasterOrder = orders.Any(iOrder => iOrder.Ticket == labelInfo.Id);
                        if (hasMasterOrder == false)
                        {
                            if (mirrorOrder.SlaveOrder.IsPosition == true)
                            {
                                await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume, mirrorOrder.SlaveOrder);
                            }
                            else
                            {
                                await CancelOrder(slaveAccount, mirrorOrder.SlaveOrder);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the master order on one slave, or reconciles an existing mirror entry. It skips
        /// accounts at their equity limit or set to ignore new trades, order types or sides the
        /// account doesn't copy, and tickets already in the map unless their entry is passed in.
        /// The slave symbol is the mapped name, matched ignoring case, and it must be enabled for
        /// trading.
        /// </summary>
        private async Task ExecuteOrderOnSlaveAccount(MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount slaveAccount, 
                                                      MetaTraderOrderModel order, 
                                                      Mt5ToCtraderSymbol copySymbol,
                                                      MetaTraderToCtraderMirrorOrderModel mirrorOrder = null)
        {
            if (slaveAccount.IsMinEquityReached == true ||
                slaveAccount.IgnoreNewTrades == true ||
                slaveAccount.IsOrderTypeValid(order.Type) == false ||
                slaveAccount.IsOrderTradeSideValid(order.TradeSide) == false ||
                (mirrorOrder == null && slaveAccount.MirrorOrders.ContainsKey(order.Ticket) == true))
            {
                return;
            }
            
            var symbolName = slaveAccount.GetSymbol(copySymbol.Name, true);
            if (String.IsNullOrEmpty(symbolName))
            {
                return;
            }

            var slaveSymbol = slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => symbolName.Equals(iSymbol.Name, StringComparison.OrdinalIgnoreCase) && iSymbol.TradingMode == ProtoOATradingMode.Enabled);
            
            if (slaveSymbol == null)
            {
                return;
            }

            // A null volume means no size could be worked out for this account, so nothing is
            // sent.
            var orderVolume = await slaveAccount.GetVolumeInUnits(order.Volume, order.Symbol, slaveSymbol, _accountsService, _client);
            if (orderVolume == null)
            {
                return;
            }

            // Unlike the modify paths, the stop-loss and take-profit here are computed without the
            // account's copy settings and then rounded to the slave symbol's digits.
            var stopLossPrice = order.GetStopLossInPrice(slaveAccount.ReverseTrading);
            var takeProfitPrice = order.GetTakeProfitInPrice(slaveAccount.ReverseTrading);
            if (stopLossPrice.HasValue == true)
            {
                stopLossPrice = Math.Round(stopLossPrice.Value, slaveSymbol.Digits);
            }

            if (takeProfitPrice.HasValue == true)
            {
                takeProfitPrice = Math.Round(takeProfitPrice.Value, slaveSymbol.Digits);
            }

            if (mirrorOrder != null)
            {
                // The entry is already in line when volume, both protection prices and expiry all
                // match, so nothing is sent.
                if (mirrorOrder.SlaveOrder.Volume == orderVolume &&
                    mirrorOrder.SlaveOrder.StopLossInPrice == stopLossPrice &&
                    mirrorOrder.SlaveOrder.TakeProfitInPrice == takeProfitPrice &&
                    mirrorOrder.SlaveOrder.ExpiryTime == order.ExpiryTime)
                {
                    return;
                }
            }

            if (mirrorOrder != null)
            {
                // For a pending master order, the existing slave order is amended instead of
                // creating a new one.
                if (order.IsPending == true)
                {
                    await ModifyExistingPendingOrder(order, mirrorOrder, copySymbol, slaveAccount, slaveSymbol);
                    return;
                }

                if (mirrorOrder.SlaveOrder.StopLossInPrice != stopLossPrice ||
                    mirrorOrder.SlaveOrder.TakeProfitInPrice != takeProfitPrice)
                {
                    await ModifyExistingPositionProtection(order, mirrorOrder, copySymbol, slaveAccount, slaveSymbol);
                }

                // A smaller target closes the difference. Example: slave 100000 units against a
                // target of 60000 closes 40000 and stops there.
                if (orderVolume < mirrorOrder.SlaveOrder.Volume)
                {
                    await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume - orderVolume.Value, mirrorOrder.SlaveOrder);
                    return;
                }

                // Equal volume means only the protection needed changing, which was handled above.
                if (orderVolume == mirrorOrder.SlaveOrder.Volume)
                {
                    return;
                }

                // A larger target sends only the extra, which is already in units.
                orderVolume = orderVolume.Value - mirrorOrder.SlaveOrder.Volume;
            }

            // A mapping is looked up only when the account has symbol mappings at all.
            var symbolMapping = slaveAccount.SymbolMappings == null ? null : slaveAccount.GetSymbolMapping(copySymbol.Name);
            var createOrderMsg = _profile.GetCreateOrderMessage(order,
                                                                slaveAccount.AccountId,
                                                                slaveSymbol,
                                                                orderVolume.Value,
                                                                slaveAccount.ReverseTrading,
                                                                symbolMapping as CtraderSymbolMapping);
            
            if (order.IsPending == false)
            {
                // On a non-netted account, a top-up of an existing position sets its position id,
                // so the volume is added to that position. Netted accounts and new market orders
                // get a fresh mirror entry.
                if (mirrorOrder != null && slaveAccount.Model.Type != ProtoOAAccountType.Netted)
                {
                    createOrderMsg.PositionId = mirrorOrder.SlaveOrder.PositionId;
                }
                else
                {
                    mirrorOrder = new MetaTraderToCtraderMirrorOrderModel();
                }
            }
            else
            {
                // Pending orders always get a fresh mirror entry.
                mirrorOrder = new MetaTraderToCtraderMirrorOrderModel();
            }
            
            // The entry is stored before the request is sent, so the execution events for the new
            // order find it by its label id. TryAdd keeps an entry that is already under the
            // ticket.
            mirrorOrder.MasterOrder = order;
            slaveAccount.MirrorOrders.TryAdd(order.Ticket, mirrorOrder);
            await _apiService.SendMessage(createOrderMsg, createOrderMsg.PayloadType, slaveAccount.Model.IsLive);
        }

        /// <summary>
        /// Removes the account from the profile and from the running map. Its open slave orders are
        /// neither closed nor cancelled, and the stream subscriptions stay as they are.
        /// </summary>
        public void RemoveSlaveAccount(long id)
        {
            var slaveAccountItem = _profile.RelationalSlaveAccounts.FirstOrDefault(iAccount => iAccount.AccountId == id);
            if (slaveAccountItem != null)
            {
                Profile.SlaveAccounts.Remove(slaveAccountItem);
            }

            _slaveAccounts.TryRemove(id, out var slaveAccount);
        }

        /// <summary>
        /// Loads every slave account in turn and stops at the first failure with false. Accounts
        /// already added stay in the map until TryStop clears it. An account is added only after
        /// its model, symbols and token are set and its mirror map is cleared.
        /// </summary>
        private async Task<bool> SetSlaveAccounts()
        {
            foreach (var slaveAccount in _profile.RelationalSlaveAccounts)
            {
                // With OnlyOnRanToCompletion, a faulted GetAll cancels the continuation, so the
                // await throws TaskCanceledException instead of returning null.
                slaveAccount.Model = await _accountsRepository.GetAll().ContinueWith(task => task.Result.FirstOrDefault(account => account.Id == slaveAccount.AccountId), TaskContinuationOptions.OnlyOnRanToCompletion);
                if (slaveAccount.Model == null)
                {
                    OnError?.Invoke(this, $"Couldn't get the {slaveAccount.AccountNumber} slave account model from accounts database");
                    return false;
                }

                slaveAccount.Symbols = slaveAccount.Model.Symbols.Select(iSymbol => new CtraderSymbol()
                {
                    Model = iSymbol,
                    SymbolId = iSymbol.Id,
                    Name = iSymbol.Name
                }).ToArray();

                // The token comes from the stored profile with the same user id as the account
                // model.
                slaveAccount.Token = await _profilesRepository.GetAll().ContinueWith(task => task.Result.FirstOrDefault(profile => profile.UserId == slaveAccount.Model.UserId)?.Token, TaskContinuationOptions.OnlyOnRanToCompletion);
                if (slaveAccount.Token == null)
                {
                    OnError?.Invoke(this, $"Couldn't get the {slaveAccount.AccountNumber} slave account token from database");
                    return false;
                }

                slaveAccount.Model.ProfileModel.Token = slaveAccount.Token;
                slaveAccount.MirrorOrders.Clear();
                // Asks the accounts service for the account model again with both flags set; the
                // returned value is not used here.
                await _accountsService.GetAccountModelById(slaveAccount.Model.Id, true, true);
                _slaveAccounts.TryAdd(slaveAccount.AccountId, slaveAccount);
            }

            return true;
        }

        /// <summary>
        /// Keeps only execution events, and drops those for accounts that are not among the
        /// profile's slaves. Handler exceptions go to OnException so they don't escape into the
        /// observable.
        /// </summary>
        private IDisposable SubscribeToClient(IObservable<IMessage> observable)
        {
            return observable.OfType<ProtoOAExecutionEvent>().Subscribe(executionEvent =>
            {
                var isSlaveAccount = _profile.RelationalSlaveAccounts.Any(iSlave => iSlave.AccountId == executionEvent.CtidTraderAccountId);
                if (isSlaveAccount == false)
                {
                    return;
                }

                try
                {
                    SlaveAccountExecutionStream_Handler(executionEvent);
                }
                catch (Exception ex)
                {
                    OnException?.Invoke(this, ex);
                }
            });
        }

        private async Task CancelOrder(MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount slaveAccount, CtraderOrderModel order)
        {
            var message = new ProtoOACancelOrderReq()
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                OrderId = order.OrderId
            };

            await _apiService.SendMessage(message, message.PayloadType, slaveAccount.Model.IsLive);
        }

        /// <summary>
        /// The requested volume is capped at the slave order's current volume. Example: asking for
        /// 120000 on a 100000-unit position closes 100000.
        /// </summary>
        private async Task ClosePosition(MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount slaveAccount, long volume, CtraderOrderModel order)
        {
            var message = new ProtoOAClosePositionReq()
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                Volume = volume > order.Volume ? order.Volume : volume,
                PositionId = order.PositionId
            };

            await _apiService.SendMessage(message, message.PayloadType, slaveAccount.Model.IsLive);
        }

        /// <summary>
        /// Subscribes to the live and demo streams only when at least one slave account is of that
        /// kind; otherwise that disposable is left as it was.
        /// </summary>
        private void SubscribeToClients()
        {
            if (_slaveAccounts.Values.Where(iAccount => iAccount.Model.IsLive).Any() == true)
            {
                _liveClientExecutionEventDisposable = SubscribeToClient(_apiService.LiveObservable);
            }

            if (_slaveAccounts.Values.Where(iAccount => iAccount.Model.IsLive == false).Any() == true)
            {
                _demoClientExecutionEventDisposable = SubscribeToClient(_apiService.DemoObservable);
            }
        }

        /// <summary>
        /// Only the four listed exception types turn into false. Any other exception reaches the
        /// catch block in Listener_OnOrdersReceived.
        /// </summary>
        private async Task<bool> FillSlaveAccountMirrorOrders(MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount account, MetaTraderOrderModel[] masterOrders)
        {
            try
            {
                await account.FillMirrorOrders(_profile, _accountsService, masterOrders);
            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is NullReferenceException || ex is TimeoutException || ex is InvalidOperationException)
            {
                OnException?.Invoke(this, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls every 250 ms for up to about 10 seconds until the execution handler has set a
        /// slave order with non-zero volume. It returns either way, so callers must check
        /// SlaveOrder again afterwards.
        /// </summary>
        private async Task WaitForSlaveOrder(MetaTraderToCtraderMirrorOrderModel mirrorOrder)
        {
            if (mirrorOrder.SlaveOrder != null && mirrorOrder.SlaveOrder.Volume != 0)
            {
                return;
            }

            var startTime = DateTimeOffset.Now;
            while ((mirrorOrder.SlaveOrder == null || mirrorOrder.SlaveOrder.Volume == 0) && (DateTimeOffset.Now - startTime < TimeSpan.FromSeconds(10)))
            {
                await Task.Delay(250);
            }
        }

        /// <summary>
        /// Amends an existing slave pending order to the master's current volume, price, protection
        /// and expiry. It follows the same rules as the pending branch of
        /// ModifyOrderOnSlaveAccounts and sends only when IsAnythingToAmend is true.
        /// </summary>
        private async Task ModifyExistingPendingOrder(MetaTraderOrderModel order,
                                                      MetaTraderToCtraderMirrorOrderModel mirrorOrder,
                                                      ISymbol copySymbol,
                                                      MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount slaveAccount,
                                                      SymbolModel slaveSymbol)
        {
            var volume = await slaveAccount.GetVolumeInUnits(order.Volume, order.Symbol, slaveSymbol, _accountsService, _client);
            if (volume == null)
            {
                return;
            }

            var (doStopLossCopy, doTakeProfitCopy) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

            double? stopLossPrice = doStopLossCopy == true ? order.GetStopLossInPrice(slaveAccount.ReverseTrading) : null;
            double? takeProfitPrice = doTakeProfitCopy == true ? order.GetTakeProfitInPrice(slaveAccount.ReverseTrading) : null;

            var amendOrderReq = new ProtoOAAmendOrderReq()
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                OrderId = mirrorOrder.SlaveOrder.OrderId,
                Volume = volume.Value,                
            };

            if (stopLossPrice.HasValue == true)
            {
                amendOrderReq.StopLoss = stopLossPrice.Value;
            }

            if (takeProfitPrice.HasValue == true)
            {
                amendOrderReq.TakeProfit = takeProfitPrice.Value;
            }

            if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Limit)
            {
                amendOrderReq.LimitPrice = order.Price;
            }
            else if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Stop)
            {
                amendOrderReq.StopPrice = order.Price;
            }

            if (order.ExpiryTime != null)
            {
                if (order.ExpiryTime > DateTimeOffset.Now)
                {
                    amendOrderReq.ExpirationTimestamp = order.ExpiryTime.Value.ToUnixTimeMilliseconds();
                }
            }

            if (mirrorOrder.SlaveOrder.IsAnythingToAmend(amendOrderReq, slaveSymbol) == true)
            {
                await _apiService.SendMessage(amendOrderReq, amendOrderReq.PayloadType, slaveAccount.Model.IsLive);
            }
        }

        /// <summary>
        /// Amends the slave position's stop-loss and take-profit using the account's copy settings.
        /// A side whose copying is off is left out of the request.
        /// </summary>
        private async Task ModifyExistingPositionProtection(MetaTraderOrderModel order,
                                                            MetaTraderToCtraderMirrorOrderModel mirrorOrder,
                                                            Mt5ToCtraderSymbol copySymbol,
                                                            MirroringModule.SlaveAccounts.Mt5ToCtraderSlaveAccount slaveAccount,
                                                            SymbolModel slaveSymbol)
        {
            var (doStopLossCopy, doTakeProfitCopy) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);
            var stopLossPrice = doStopLossCopy == true ? order.GetStopLossInPrice(slaveAccount.ReverseTrading) : null;
            var takeProfitPrice = doTakeProfitCopy == true ? order.GetTakeProfitInPrice(slaveAccount.ReverseTrading) : null;

            if (stopLossPrice != mirrorOrder.SlaveOrder.StopLossInPrice ||
                takeProfitPrice != mirrorOrder.SlaveOrder.TakeProfitInPrice)
            {
                var amendPositionSLTPReq = new ProtoOAAmendPositionSLTPReq()
                {
                    CtidTraderAccountId = slaveAccount.AccountId,
                    PositionId = mirrorOrder.SlaveOrder.PositionId
                };

                if (stopLossPrice.HasValue == true)
                {
                    amendPositionSLTPReq.StopLoss = stopLossPrice.Value;
                }

                if (takeProfitPrice.HasValue == true)
                {
                    amendPositionSLTPReq.TakeProfit = takeProfitPrice.Value;
                }

                if (mirrorOrder.SlaveOrder.IsAnythingToAmend(amendPositionSLTPReq, slaveSymbol) == true)
                {
                    await _apiService.SendMessage(amendPositionSLTPReq, amendPositionSLTPReq.PayloadType, slaveAccount.Model.IsLive);
                }
            }
        }

        /// <summary>
        /// For each slave with a minimum equity set, equity at or below it triggers the stop.
        /// Example: MinEquity 500 and Equity 500 triggers it, while Equity 500.01 does not. The
        /// account is marked, which blocks opens, modifies and sync, and its positions are closed in
        /// full while every other entry is cancelled. A failure is passed to OnException.
        /// </summary>
        private async void MinEquityCheckerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (IsRunning == false)
            {
                return;
            }

            try
            {
                foreach (var (_, slaveAccount) in _slaveAccounts)
                {
                    // A MinEquity of zero turns the check off for that account.
                    if (slaveAccount.MinEquity > 0) await slaveAccount.UpdateBalanceAndEquity(_accountsService);
                    // An account already marked has been handled and is not handled again.
                    if (slaveAccount.MinEquity == 0 || slaveAccount.IsMinEquityReached || slaveAccount.Equity > slaveAccount.MinEquity)
                    {
                        continue;
                    }

                    slaveAccount.IsMinEquityReached = true;
                    foreach (var (_, mirrorOrder) in slaveAccount.MirrorOrders)
                    {
                        // An entry whose order was just sent waits for its slave order first.
                        await WaitForSlaveOrder(mirrorOrder);
                        if (mirrorOrder.SlaveOrder == null)
                        {
                            continue;
                        }

                        // A position is closed whatever order type it came from.
                        if (mirrorOrder.SlaveOrder.IsPosition == true ||
                            mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Market ||
                            mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.MarketRange)
                        {
                            await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume, mirrorOrder.SlaveOrder);
                        }
                        else
                        {
                            await CancelOrder(slaveAccount, mirrorOrder.SlaveOrder);
                        }
                    }

                    var notification = new StringBuilder();
                    notification.AppendLine("A slave account minimum equity loss has been reached and all of its open positions/orders has been closed");
                    notification.AppendLine($"Slave Account ID: {slaveAccount.AccountId}");
                    notification.AppendLine($"Slave Account #: {slaveAccount.AccountNumber}");
                    notification.AppendLine($"Slave Account Broker: {slaveAccount.Model.BrokerName}");
                    notification.AppendLine("The profile will not execute any trading operation on effected account unless you restart the profile");
                    // The notice goes out through OnError so the user sees it.
                    OnError?.Invoke(this, notification.ToString());
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
            finally
            {                
                // AutoReset is off, so the timer is started again here only while the engine is
                // running.
                if (IsRunning == true)
                {
                    (sender as System.Timers.Timer)?.Start();
                }
            }
        }

        #endregion Class Helpers
    }
}
