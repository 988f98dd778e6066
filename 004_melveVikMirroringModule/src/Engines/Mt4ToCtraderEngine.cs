/*
 * Runs one MetaTrader 4 to cTrader mirroring profile. TryStart loads every slave account's stored
 * model and token and connects a MetaTraderAccountClient to the master port. It then starts a
 * listener: the first order snapshot rebuilds and syncs each slave's MirrorOrders, and later
 * opened, modified and closed events are mirrored live. Requests go out through IOpenApiService,
 * but a mirror's SlaveOrder is filled only when a matching ProtoOAExecutionEvent arrives on the
 * live or demo stream. MirrorOrders, keyed by master ticket, is shared by the listener handlers,
 * the execution stream and the once-a-second min-equity timer. TryStop undoes all of this, so a
 * restart rebuilds everything from the repositories.
 */
using Google.Protobuf;
using OpenAPI;
using OpenAPI.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using melveVik.CtraderAccountsModule.Extensions;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Extensions;
using melveVik.MirroringModule.Factories;
using melveVik.MirroringModule.Helpers;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.SymbolMappings;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.Utils;
using melveVik.Services.Data.Core;

namespace melveVik.MirroringModule.Engines
{

    public class Mt4ToCtraderEngine : IEngine
    {

        private readonly IOpenApiService _apiService;
        private readonly ITradingAccountsService _accountsService;
        private readonly Mt4ToCtraderProfile _profile;
        private readonly IEntityRepository<AccountModel> _accountsRepository;
        private readonly IEntityRepository<ProfileModel> _profilesRepository;

        /// <summary>
        /// Slave accounts that loaded in SetSlaveAccounts, keyed by cTrader account id. Every
        /// mirroring path and the execution handler work only from this table, and TryStop empties
        /// it.
        /// </summary>
        private readonly ConcurrentDictionary<long, Mt4ToCtraderSlaveAccount> _slaveAccounts;

        /// <summary>
        /// A new client is created on each start; its disconnect event stops the engine.
        /// </summary>
        private MetaTraderAccountClient _client;
        private MetaTraderAccountListener _listener;

        /// <summary>
        /// Subscriptions to execution events on the live and demo API streams. Each is set only
        /// when at least one slave of that kind exists, and both are disposed on stop.
        /// </summary>
        private IDisposable _liveClientExecutionEventDisposable;
        private IDisposable _demoClientExecutionEventDisposable;
        /// <summary>
        /// Stops TryRestart from starting a second stop-and-start cycle while one is still running.
        /// </summary>
        private bool _isRestarting;

        public Mt4ToCtraderEngine(Mt4ToCtraderProfile profile, IEntityRepository<AccountModel> accountsRepository,
            IEntityRepository<ProfileModel> profilesRepository, IOpenApiService apiService, ITradingAccountsService accountsService)
        {
            _profile = profile;
            _accountsRepository = accountsRepository;
            _profilesRepository = profilesRepository;
            _apiService = apiService;
            _accountsService = accountsService;
            _slaveAccounts = new ConcurrentDictionary<long, Mt4ToCtraderSlaveAccount>();
        }

        public IProfile Profile => _profile;

        public bool IsRunning { get; private set; }

        public event ErrorEventHandler OnError;

        public event ExceptionEventHandler OnException;

        public event StopEventHandler OnStop;

        /// <summary>
        /// IsRunning is set before the first await, so a second call made during startup returns
        /// false at once. If any slave account fails to load, the engine is stopped again and false
        /// is returned.
        /// </summary>
        public async Task<bool> TryStart()
        {
            if (IsRunning)
                return false;

            IsRunning = true;

            bool result = await SetSlaveAccounts();

            if (result == false)
            {
                await TryStop();

                return false;
            }

            // The port comes from the profile's master account. Connecting must succeed before
            // symbol mappings, the listener and the subscriptions are set up.
            _client = new MetaTraderAccountClient(_profile.RelationalMasterAccount.Port);
            _client.OnDisconnectedEvent += Client_OnDisconnectedEvent;
            try
            {
                await _client.ConnectAsync();
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // A socket failure stops the engine again and is rethrown as
                // InvalidOperationException carrying a message for the user, with the socket error
                // kept as the inner exception.
                await TryStop();
                throw new InvalidOperationException($"Connection attempt to Master EA failed, please first" +
                                           $" run the Master EA on your MetaTrader 4 terminal then try to start a" +
                                           $" MetaTrader 4 to cTrader mirroring profile", ex);
            }

            // Every slave's symbol mappings are registered before the listener starts and before
            // any order event is handled.
            SymbolMappingsReaderWriter.SetMappings(_profile.RelationalSlaveAccounts);

            _listener = new MetaTraderAccountListener(_client);

            // Only the snapshot and exception handlers are attached before Start. The snapshot
            // handler detaches itself on its first call, so only the first order array received is
            // treated as a snapshot.
            _listener.OnOrdersReceived += Listener_OnOrdersReceived;
            _listener.OnException += Listener_OnException;

            // Execution events are subscribed before the listener starts, so slave confirmations
            // of orders sent during the snapshot sync can reach MirrorOrders.
            SubscribeToClients();

            _listener.Start();

            _listener.OnOrdersOpened += Listener_OnOrdersOpened;
            _listener.OnOrdersModified += Listener_OnOrdersModified;
            _listener.OnOrdersClosed += Listener_OnOrdersClosed;

            // The timer exists only when some slave has a positive MinEquity. Because AutoReset is
            // false it fires once after 1000 ms, and its handler starts it again at the end.
            // Checks therefore run one at a time and never overlap.
            if (Profile.SlaveAccounts.Any(iSlaveAccount => iSlaveAccount.MinEquity > 0))
            {
                _minEquityCheckerTimer = new System.Timers.Timer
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
        /// Acts only while running. TryStop unhooks this handler before it disposes the client, so
        /// a stop made by the engine itself does not report a lost connection through OnStop.
        /// </summary>
        private async void Client_OnDisconnectedEvent(MetaTraderAccountClient client)
        {
            if (!IsRunning)
                return;

            await TryStop();

            OnStop?.Invoke(this, "Lost the connection with the Master EA");
        }

        /// <summary>
        /// Runs on the thread pool and returns false when the engine is not running. Events are
        /// unhooked before the listener and client are disposed, so no late event reaches a
        /// half-stopped engine. Each slave object's MirrorOrders is left as it is here, and
        /// SetSlaveAccounts clears it on the next start.
        /// </summary>
        public Task<bool> TryStop() => Task.Run(() =>
        {

            if (!IsRunning)
                return false;

            IsRunning = false;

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
                _client.OnDisconnectedEvent -= Client_OnDisconnectedEvent;
                if (!_client.IsDisposed)
                    _client.Dispose();
            }

            _liveClientExecutionEventDisposable?.Dispose();
            _demoClientExecutionEventDisposable?.Dispose();
            _slaveAccounts.Clear();

            return true;
        });

        /// <summary>
        /// Returns false while a restart is in progress or when the engine is stopped. The flag is
        /// reset in finally, so an exception from TryStart does not block later restarts.
        /// </summary>
        public async Task<bool> TryRestart()
        {
            if (_isRestarting)
                return false;

            if (!IsRunning)
                return false;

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
        /// If the engine is already running, TryStart returns false. This path then stops it and
        /// raises OnStop with the profile name and type.
        /// </summary>
        public async Task OnConnection()
        {
            bool result = await TryStart();

            if (result == false)
            {
                await TryStop();

                OnStop?.Invoke(this, $"Couldn't start back the profile {Profile.Name} ({Profile.Type}) after" +
                                     $" disconnection");
            }
        }

        public async Task OnDisconnection()
        {
            if (IsRunning)
                await TryStop();
        }

        /// <summary>
        /// Listener exceptions are passed on with the engine as sender.
        /// </summary>
        private void Listener_OnException(MetaTraderAccountListener sender, Exception e) => OnException?.Invoke(this, e);

        /// <summary>
        /// Handles only the first snapshot, because the handler unsubscribes itself before doing
        /// anything else. For each slave, MirrorOrders is cleared and rebuilt from the master
        /// orders, then missing or changed trades are synced, then slave trades whose master ticket
        /// is gone are closed. Exceptions are routed to OnException, since none may escape an async
        /// void method.
        /// </summary>
        private async void Listener_OnOrdersReceived(MetaTraderAccountListener sender, MetaTraderOrderModel[] orders)
        {
            _listener.OnOrdersReceived -= Listener_OnOrdersReceived;
            try
            {
                foreach ((long _, Mt4ToCtraderSlaveAccount slaveAccount) in _slaveAccounts)
                {
                    slaveAccount.MirrorOrders.Clear();

                    // A slave whose mirror orders cannot be built is skipped with an error. The
                    // other slaves are still processed.
                    if (!await FillSlaveAccountMirrorOrders(slaveAccount, orders))
                    {
                        OnError?.Invoke(this, $"Couldn't fill the " +
                                              $"slave account {slaveAccount.AccountNumber} orders of profile" +
                                              $" {Profile.Name}");
                        continue;
                    }

                    // A slave past its minimum equity keeps its rebuilt mirror map but gets no
                    // sync orders.
                    if (slaveAccount.IsMinEquityReached)
                        continue;

                    if (slaveAccount.SyncOpenOrders)
                        await SyncOpenOrders(slaveAccount, orders);

                    if (slaveAccount.SyncClosedOrders)
                        await SyncClosedOrders(slaveAccount, orders);
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Matches the symbol ignoring case and skips symbols that are unknown or not selected.
        /// Market positions are closed on the slaves and pending orders are cancelled. Any other
        /// order type is ignored.
        /// </summary>
        private async void Listener_OnOrdersClosed(object sender, MetaTraderOrderModel[] orders)
        {
            try
            {
                foreach (MetaTraderOrderModel order in orders)
                {
                    Mt4ToCtraderSymbol copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol
                        => iSymbol.Name.Equals(order.Symbol, StringComparison.OrdinalIgnoreCase));

                    if (copySymbol == null || !copySymbol.IsSelected)
                        continue;

                    switch (order.Type)
                    {
                        case MetaTraderOrderType.BuyMarket:
                        case MetaTraderOrderType.SellMarket:
                            await CloseOrderOnSlaveAccounts(order);
                            break;
                        case MetaTraderOrderType.BuyLimit:
                        case MetaTraderOrderType.SellLimit:
                        case MetaTraderOrderType.BuyStop:
                        case MetaTraderOrderType.SellStop:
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
        /// Uses the same selected-symbol filter as the open and close handlers. Each order is
        /// awaited in turn, so one order's 10-second slave wait delays the orders after it.
        /// </summary>
        private async void Listener_OnOrdersModified(object sender, MetaTraderOrderModel[] orders)
        {
            try
            {
                foreach (MetaTraderOrderModel order in orders)
                {
                    Mt4ToCtraderSymbol copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol
                        => iSymbol.Name.Equals(order.Symbol, StringComparison.OrdinalIgnoreCase));

                    if (copySymbol == null || !copySymbol.IsSelected)
                        continue;

                    await ModifyOrderOnSlaveAccounts(order, copySymbol);
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Uses the same selected-symbol filter. The per-slave checks (min equity,
        /// ignore-new-trades, type, side, duplicates) are done inside ExecuteOrderOnSlaveAccount.
        /// </summary>
        private async void Listener_OnOrdersOpened(object sender, MetaTraderOrderModel[] orders)
        {
            try
            {
                foreach (MetaTraderOrderModel order in orders)
                {
                    Mt4ToCtraderSymbol copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol
                        => iSymbol.Name.Equals(order.Symbol, StringComparison.OrdinalIgnoreCase));

                    if (copySymbol == null || !copySymbol.IsSelected)
                        continue;

                    await ExecuteOrderOnSlaveAccounts(order, copySymbol);
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Slaves are handled one after another, with each call awaited before the next slave.
        /// </summary>
        private async Task ExecuteOrderOnSlaveAccounts(MetaTraderOrderModel order, Mt4ToCtraderSymbol copySymbol)
        {
            foreach ((_, Mt4ToCtraderSlaveAccount slaveAccount) in _slaveAccounts)
                await ExecuteOrderOnSlaveAccount(slaveAccount, order, copySymbol);
        }

        /// <summary>
        /// Finds the mirror by master ticket. Failing that, it looks under CommentTicket, or under
        /// key 0 when that is null. When a position shrinks, its mirror is moved from the
        /// CommentTicket key to the new Ticket key further down.
        /// </summary>
        private async Task ModifyOrderOnSlaveAccounts(MetaTraderOrderModel order, Mt4ToCtraderSymbol copySymbol)
        {
            foreach ((_, Mt4ToCtraderSlaveAccount slaveAccount) in _slaveAccounts)
            {
                if (slaveAccount.IsMinEquityReached)
                    continue;

                if (!slaveAccount.MirrorOrders.TryGetValue(order.Ticket, out MetaTraderToCtraderMirrorOrderModel mirrorOrder))
                {
                    if (!slaveAccount.MirrorOrders.TryGetValue(order.CommentTicket ?? 0, out mirrorOrder))
                        continue;
                }

                if (!slaveAccount.IsOrderTradeSideValid(order.TradeSide))
                    continue;

                // Stores the latest master state on the mirror before waiting, so later
                // comparisons use the modified order.
                mirrorOrder.MasterOrder = order;

                // Waits up to 10 seconds for the execution stream to fill SlaveOrder with a
                // non-zero volume. The null check after it covers a timeout.
                await WaitForSlaveOrder(mirrorOrder);

                if (mirrorOrder.SlaveOrder == null || !slaveAccount.IsOrderTypeValid(order.Type))
                    continue;

                // The slave symbol is found by the id on the slave order, not by name mapping, so
                // it follows whatever symbol the slave trade actually uses.
                SymbolModel slaveSymbol = slaveAccount.Model.Symbols
                    .FirstOrDefault(iSymbol => iSymbol.Id == mirrorOrder.SlaveOrder.SymbolId);

                if (slaveSymbol == null)
                    return;

                (bool ModifyStopLoss, bool ModifyTakeProfit) modifyStopAndTargetSettings
                    = slaveAccount.GetStopAndTargetSettings(copySymbol.Name).ToValueTuple();

                // Stop loss and take profit are taken from the master only when the per-symbol
                // settings allow it. A null value leaves that field out of the amend request.
                double? stopLossPrice = modifyStopAndTargetSettings.ModifyStopLoss
                    ? order.GetStopLossInPrice(slaveAccount.ReverseTrading) : null;

                double? takeProfitPrice = modifyStopAndTargetSettings.ModifyTakeProfit
                    ? order.GetTakeProfitInPrice(slaveAccount.ReverseTrading) : null;

                // Prices are rounded to the slave symbol's digits before they are compared with
                // the stored slave prices. For example, 1.234567 with 5 digits becomes 1.23457.
                stopLossPrice = stopLossPrice.HasValue ? Math.Round(stopLossPrice.Value, slaveSymbol.Digits) : null;
                takeProfitPrice = takeProfitPrice.HasValue ? Math.Round(takeProfitPrice.Value, slaveSymbol.Digits) : null;

                switch (order.Type)
                {
                    case MetaTraderOrderType.BuyMarket:
                    case MetaTraderOrderType.SellMarket:

                        // A zero PositionId means the slave position is not known yet, so nothing
                        // can be amended.
                        if (mirrorOrder.SlaveOrder.PositionId == 0)
                            continue;

                        // A request is built only when a price differs, and IsAnythingToAmend
                        // checks again against the slave symbol before anything is sent.
                        if (stopLossPrice != mirrorOrder.SlaveOrder.StopLossInPrice
                            || takeProfitPrice != mirrorOrder.SlaveOrder.TakeProfitInPrice)
                        {
                            ProtoOAAmendPositionSLTPReq request = new ProtoOAAmendPositionSLTPReq
                            {
                                CtidTraderAccountId = slaveAccount.AccountId,
                                PositionId = mirrorOrder.SlaveOrder.PositionId
                            };

                            if (stopLossPrice.HasValue)
                                request.StopLoss = stopLossPrice.Value;

                            if (takeProfitPrice.HasValue)
                                request.TakeProfit = takeProfitPrice.Value;

                            if (mirrorOrder.SlaveOrder.IsAnythingToAmend(request, slaveSymbol))
                            {
                                await _apiService.SendMessage(request,
                                    request.PayloadType, slaveAccount.Model.IsLive);
                            }
                        }

                        // Only a volume decrease is mirrored here, as a partial close. An equal or
                        // larger volume ends this case.
                        if (order.Volume >= order.PreviousVolume)
                            break;

                        // This is the fraction of the master position that was closed. For
                        // example, PreviousVolume 1.0 and Volume 0.4 give 0.6, so a slave volume
                        // of 100000 gives 60000 units to close, before NormalizeVolume adjusts it
                        // for the slave symbol.
                        decimal volumeChanges = (order.PreviousVolume - order.Volume) / order.PreviousVolume;

                        long slaveVolume = slaveAccount.NormalizeVolume(Convert.ToInt64(mirrorOrder.SlaveOrder.Volume
                                                                                      * volumeChanges),
                            slaveSymbol);

                        // The mirror is re-keyed under the master's current ticket so that later
                        // events with that ticket find it. The re-keying happens before the close
                        // is sent.
                        slaveAccount.MirrorOrders.TryRemove(order.CommentTicket ?? 0, out _);
                        slaveAccount.MirrorOrders.TryAdd(order.Ticket, mirrorOrder);
                        await ClosePosition(slaveAccount, slaveVolume, mirrorOrder.SlaveOrder);

                        break;
                    case MetaTraderOrderType.BuyLimit:
                    case MetaTraderOrderType.SellLimit:
                    case MetaTraderOrderType.BuyStop:
                    case MetaTraderOrderType.SellStop:

                        // A zero OrderId means the slave pending order is not known yet.
                        if (mirrorOrder.SlaveOrder.OrderId == 0)
                            continue;

                        // The volume is recalculated from the master lots for the slave symbol. A
                        // null result means no amend is sent.
                        long? volume = await slaveAccount.GetVolumeInUnits(order.Volume, order.Symbol, slaveSymbol, _accountsService, _client);

                        if (volume.HasValue)
                        {
                            var request = new ProtoOAAmendOrderReq
                            {
                                CtidTraderAccountId = slaveAccount.AccountId,
                                OrderId = mirrorOrder.SlaveOrder.OrderId,
                                Volume = volume.Value
                            };

                            if (stopLossPrice.HasValue)
                                request.StopLoss = stopLossPrice.Value;

                            if (takeProfitPrice.HasValue)
                                request.TakeProfit = takeProfitPrice.Value;

                            // The master price goes into the field that matches the slave order
                            // type. Other order types get no price field.
                            if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Limit)
                                request.LimitPrice = order.Price;
                            else if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Stop)
                                request.StopPrice = order.Price;

                            // Only a future expiry is sent. A null or past expiry leaves the field
                            // unset.
                            if(order.ExpiryTime != null && order.ExpiryTime > DateTimeOffset.Now)
                                request.ExpirationTimestamp = order.ExpiryTime.Value.ToUnixTimeMilliseconds();

                            if (mirrorOrder.SlaveOrder.IsAnythingToAmend(request, slaveSymbol))
                            {
                                await _apiService.SendMessage(request,
                                    request.PayloadType, slaveAccount.Model.IsLive);
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Looks up by master ticket only. Sending the cancel does not change MirrorOrders; the
        /// entry is removed when the OrderCancelled execution event arrives.
        /// </summary>
        private async Task CancelOrderOnSlaveAccounts(MetaTraderOrderModel order)
        {
            foreach ((_, Mt4ToCtraderSlaveAccount slaveAccount) in _slaveAccounts)
            {
                if (!slaveAccount.MirrorOrders.TryGetValue(order.Ticket, out MetaTraderToCtraderMirrorOrderModel mirrorOrder))
                    continue;

                if (!slaveAccount.IsOrderTradeSideValid(order.TradeSide))
                    continue;

                await WaitForSlaveOrder(mirrorOrder);


                if (mirrorOrder.SlaveOrder == null || !slaveAccount.IsOrderTypeValid(order.Type))
                    continue;

                if (mirrorOrder.SlaveOrder != null)
                {
                    await CancelOrder(slaveAccount, mirrorOrder.SlaveOrder);
                    mirrorOrder = null;
                }
            }
        }

        /// <summary>
        /// Closes the whole slave volume, and only when the slave symbol is still in the account
        /// model. The map entry is removed later by the execution handler, once the slave volume
        /// drops to zero or below.
        /// </summary>
        private async Task CloseOrderOnSlaveAccounts(MetaTraderOrderModel order)
        {
            foreach ((_, Mt4ToCtraderSlaveAccount slaveAccount) in _slaveAccounts)
            {
                if (!slaveAccount.MirrorOrders.TryGetValue(order.Ticket, out MetaTraderToCtraderMirrorOrderModel mirrorOrder))
                    continue;

                if (!slaveAccount.IsOrderTradeSideValid(order.TradeSide))
                    continue;

                await WaitForSlaveOrder(mirrorOrder);

                if (mirrorOrder.SlaveOrder == null
                    || slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == mirrorOrder.SlaveOrder.SymbolId) == null
                    || !slaveAccount.IsOrderTypeValid(order.Type))
                    continue;

                await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume, mirrorOrder.SlaveOrder);
            }
        }

        /// <summary>
        /// For each master order on a selected symbol, it passes on the mirror whose MasterOrder
        /// equals that order, or null. ExecuteOrderOnSlaveAccount then decides whether to open,
        /// amend, reduce or top up.
        /// </summary>
        private async Task SyncOpenOrders(Mt4ToCtraderSlaveAccount slaveAccount, MetaTraderOrderModel[] orders)
        {
            foreach (MetaTraderOrderModel order in orders)
            {
                Mt4ToCtraderSymbol copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol
                    => iSymbol.Name.Equals(order.Symbol, StringComparison.OrdinalIgnoreCase));

                if (copySymbol == null || !copySymbol.IsSelected)
                    continue;

                MetaTraderToCtraderMirrorOrderModel mirrorOrder
                    = slaveAccount.MirrorOrders.Values.FirstOrDefault(iOrder => iOrder.MasterOrder == order);

                await ExecuteOrderOnSlaveAccount(slaveAccount, order, copySymbol, mirrorOrder);
            }
        }

        /// <summary>
        /// Closes positions and cancels pending orders on the slave that carry this profile's label
        /// (matched ignoring case) but whose label id matches no ticket in the master snapshot.
        /// Mirrors without a known slave order or without a label are skipped.
        /// </summary>
        private async Task SyncClosedOrders(Mt4ToCtraderSlaveAccount slaveAccount, MetaTraderOrderModel[] orders)
        {
            foreach ((_, MetaTraderToCtraderMirrorOrderModel mirrorOrder) in slaveAccount.MirrorOrders)
            {
                if (mirrorOrder.SlaveOrder == null)
                    continue;

                if (!mirrorOrder.SlaveOrder.TradeData.HasLabel)
                    continue;

                CtraderOrderLabelModel labelInfo =
                    CtraderOrderLabelModelFactory.GetOrderLabelInfo(mirrorOrder.SlaveOrder.TradeData.Label);

                if (!labelInfo.ProfileName.Equals(Profile.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (orders.Any(iOrder => iOrder.Ticket == labelInfo.Id))
                    continue;

                if (mirrorOrder.SlaveOrder.IsPosition)
                {
                    await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume, 
                        mirrorOrder.SlaveOrder);
                }
                else
                    await CancelOrder(slaveAccount, mirrorOrder.SlaveOrder);
            }
        }

        /// <summary>
        /// Runs the guards in order: min equity, ignore-new-trades, order type, trade side, ticket
        /// already mirrored (unless its mirror is passed in), then a mapped symbol that is enabled
        /// for trading. After that it converts the master volume to slave units and rounds the
        /// protection prices. With an existing mirror it either does nothing, amends a pending order,
        /// or fixes SL/TP, then partially closes or tops up. Otherwise it sends a new order.
        /// </summary>
        private async Task ExecuteOrderOnSlaveAccount(Mt4ToCtraderSlaveAccount slaveAccount,
            MetaTraderOrderModel order, Mt4ToCtraderSymbol copySymbol,
            MetaTraderToCtraderMirrorOrderModel mirrorOrder = null)
        {
            if (slaveAccount.IsMinEquityReached)
                return;

            if (slaveAccount.IgnoreNewTrades)
                return;

            if (!slaveAccount.IsOrderTypeValid(order.Type))
                return;

            if (!slaveAccount.IsOrderTradeSideValid(order.TradeSide))
                return;

            if (mirrorOrder == null && slaveAccount.MirrorOrders.ContainsKey(order.Ticket))
                return;

            // An empty result means the copied symbol has no slave counterpart, and the order is
            // skipped.
            string symbolName = slaveAccount.GetSymbol(copySymbol.Name, true);

            if (string.IsNullOrEmpty(symbolName))
                return;

            // The symbol must match the mapped name ignoring case and have its trading mode set to
            // Enabled.
            SymbolModel slaveSymbol = slaveAccount.Model.Symbols
                .FirstOrDefault(iSymbol => symbolName.Equals(iSymbol.Name, StringComparison.OrdinalIgnoreCase)
                                           && iSymbol.TradingMode == ProtoOATradingMode.Enabled);
            if (slaveSymbol == null)
                return;

            long? volume = await slaveAccount.GetVolumeInUnits(order.Volume, order.Symbol, slaveSymbol, _accountsService, _client);

            if (volume == null)
                return;

            double? stopLossPrice = order.GetStopLossInPrice(slaveAccount.ReverseTrading);
            double? takeProfitPrice = order.GetTakeProfitInPrice(slaveAccount.ReverseTrading);

            stopLossPrice = stopLossPrice.HasValue ? Math.Round(stopLossPrice.Value, slaveSymbol.Digits) : null;
            takeProfitPrice = takeProfitPrice.HasValue ? Math.Round(takeProfitPrice.Value, slaveSymbol.Digits) : null;

            // When the existing slave trade already matches the volume, both prices and the
            // expiry, no request is sent.
            if (mirrorOrder != null && mirrorOrder.SlaveOrder.Volume == volume
                                    && mirrorOrder.SlaveOrder.StopLossInPrice == stopLossPrice
                                    && mirrorOrder.SlaveOrder.TakeProfitInPrice == takeProfitPrice
                                    && mirrorOrder.SlaveOrder.ExpiryTime == order.ExpiryTime)
                return;

            if (mirrorOrder != null)
            {
                if (order.IsPending)
                {
                    await ModifyExistingPendingOrder(order, mirrorOrder, copySymbol, slaveAccount, slaveSymbol);

                    return;
                }

                if (mirrorOrder.SlaveOrder.StopLossInPrice != stopLossPrice
                    || mirrorOrder.SlaveOrder.TakeProfitInPrice != takeProfitPrice)
                    await ModifyExistingPositionProtection(order, mirrorOrder, copySymbol, slaveAccount, slaveSymbol);

                // A smaller target volume is handled as a partial close of the difference. For
                // example, a slave volume of 100000 with a target of 60000 closes 40000.
                if (volume < mirrorOrder.SlaveOrder.Volume)
                {
                    await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume - volume.Value,
                        mirrorOrder.SlaveOrder);

                    return;
                }

                if (volume == mirrorOrder.SlaveOrder.Volume)
                    return;

                // Only the extra amount above the existing slave volume, already in units, is
                // sent as the top-up.
                volume = volume.Value - mirrorOrder.SlaveOrder.Volume;
            }

            // The mapping is looked up only when the slave has mappings. It is passed on as a
            // CtraderSymbolMapping, which becomes null for any other mapping type.
            ISymbolMapping symbolMapping = slaveAccount.SymbolMappings != null
                ? slaveAccount.GetSymbolMapping(copySymbol.Name) : null;

            ProtoOANewOrderReq request = _profile.GetCreateOrderMessage(order, slaveAccount.AccountId, slaveSymbol,
                                                                        volume.Value, slaveAccount.ReverseTrading,
                                                                        symbolMapping as CtraderSymbolMapping);

            // A market order that tops up an existing mirror on an account whose type is not
            // Netted carries that mirror's PositionId, so it adds to the same position. In every
            // other case a fresh mirror object is used.
            if (!order.IsPending)
            {
                if (mirrorOrder != null && slaveAccount.Model.Type != ProtoOAAccountType.Netted)
                    request.PositionId = mirrorOrder.SlaveOrder.PositionId;
                else
                    mirrorOrder = new MetaTraderToCtraderMirrorOrderModel();
            }

            else
                mirrorOrder = new MetaTraderToCtraderMirrorOrderModel();

            // The mirror is stored before the request is sent, so the execution event can find it.
            // The execution handler looks entries up by the label id, falling back to the position
            // id. SlaveOrder stays null until that event arrives. TryAdd leaves an existing entry
            // for the same ticket unchanged.
            mirrorOrder.MasterOrder = order;
            slaveAccount.MirrorOrders.TryAdd(order.Ticket, mirrorOrder);
            await _apiService.SendMessage(request, request.PayloadType, slaveAccount.Model.IsLive);
        }

        /// <summary>
        /// Removes the account from both the profile's slave list and the running table. Slave
        /// trades that are already open are not touched.
        /// </summary>
        public void RemoveSlaveAccount(long id)
        {
            Mt4ToCtraderSlaveAccount accountFound = _profile.RelationalSlaveAccounts.FirstOrDefault(iAccount
                => iAccount.AccountId == id);

            if (accountFound != null)
                Profile.SlaveAccounts.Remove(accountFound);

            _slaveAccounts.TryRemove(id, out _);
        }

        /// <summary>
        /// Each slave needs its stored account model, a symbol list built from it, and the token of
        /// the profile with the same UserId. The first failure returns false, and TryStart then
        /// stops the engine, which empties the table.
        /// </summary>
        private async Task<bool> SetSlaveAccounts()
        {
            foreach (Mt4ToCtraderSlaveAccount slaveAccount in _profile.RelationalSlaveAccounts)
            {
                // Because the continuation runs only on successful completion, a failed GetAll
                // cancels it, and the await then throws TaskCanceledException instead of
                // returning.
                slaveAccount.Model = await _accountsRepository.GetAll().ContinueWith(task => task.Result
                    .FirstOrDefault(account => account.Id == slaveAccount.AccountId), TaskContinuationOptions.OnlyOnRanToCompletion);

                if (slaveAccount.Model == null)
                {
                    OnError?.Invoke(this, $"Couldn't get the {slaveAccount.AccountNumber} slave" +
                                          $" account model from accounts database");

                    return false;
                }

                slaveAccount.Symbols = slaveAccount.Model.Symbols
                    .Select(iSymbol => new CtraderSymbol { Model = iSymbol, SymbolId = iSymbol.Id, Name = iSymbol.Name })
                    .ToArray();

                slaveAccount.Token = await _profilesRepository.GetAll().ContinueWith(task => task.Result.FirstOrDefault(
                    profile => profile.UserId == slaveAccount.Model.UserId)?.Token, TaskContinuationOptions.OnlyOnRanToCompletion);

                if (slaveAccount.Token == null)
                {
                    OnError?.Invoke(this, $"Couldn't get the {slaveAccount.AccountNumber} slave" +
                                          $" account token from database");

                    return false;
                }

                // The token is also copied onto the model's profile, so calls made with the model
                // carry it.
                slaveAccount.Model.ProfileModel.Token = slaveAccount.Token;

                // Starts each run with an empty mirror map. The first snapshot then rebuilds it
                // through FillMirrorOrders.
                slaveAccount.MirrorOrders.Clear();

                await _accountsService.GetAccountModelById(slaveAccount.Model.Id, true);

                _slaveAccounts.TryAdd(slaveAccount.AccountId, slaveAccount);
            }

            return true;
        }

        /// <summary>
        /// Keeps only execution events and ignores accounts that are not slaves of this profile.
        /// Handler exceptions are caught and reported, so they do not escape the observer's OnNext.
        /// </summary>
        private IDisposable SubscribeToClient(IObservable<IMessage> observable) =>
            observable.OfType<ProtoOAExecutionEvent>().Subscribe(executionEvent =>
            {
                if (!_profile.RelationalSlaveAccounts.Any(iSlave => iSlave.AccountId == executionEvent.CtidTraderAccountId))
                    return;

                try
                {
                    SlaveAccountExecutionStream_Handler(executionEvent);
                }
                catch (Exception ex) { OnException?.Invoke(this, ex); }
            });

        /// <summary>
        /// Sending the cancel is the whole job here. The mirror entry is dropped when the
        /// OrderCancelled event comes back.
        /// </summary>
        private async Task CancelOrder(Mt4ToCtraderSlaveAccount slaveAccount, CtraderOrderModel order)
        {
            ProtoOACancelOrderReq request = new ProtoOACancelOrderReq
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                OrderId = order.OrderId
            };

            await _apiService.SendMessage(request, request.PayloadType, slaveAccount.Model.IsLive);
        }

        /// <summary>
        /// The requested volume is capped at the slave order's volume. For example, asking to close
        /// 120000 of a 100000 position sends 100000.
        /// </summary>
        private async Task ClosePosition(Mt4ToCtraderSlaveAccount slaveAccount, long volume, CtraderOrderModel order)
        {
            ProtoOAClosePositionReq request = new ProtoOAClosePositionReq
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                Volume = volume > order.Volume ? order.Volume : volume,
                PositionId = order.PositionId,
            };

            await _apiService.SendMessage(request, request.PayloadType, slaveAccount.Model.IsLive);
        }

        /// <summary>
        /// Single entry point for slave execution events. Error codes go to OnError. Events without
        /// an order, for unknown accounts, with another profile's label (compared case-sensitively)
        /// or on unknown symbols are ignored. Fills and replacements update SlaveOrder, and
        /// cancellations drop the mirror entry.
        /// </summary>
        private void SlaveAccountExecutionStream_Handler(ProtoOAExecutionEvent executionEvent)
        {
            if (executionEvent.HasErrorCode)
            {
                OnError?.Invoke(this, executionEvent.ErrorCode);

                return;
            }

            if (executionEvent.Order == null)
                return;

            if (!_slaveAccounts.TryGetValue(executionEvent.CtidTraderAccountId, out Mt4ToCtraderSlaveAccount slaveAccount))
                return;

            CtraderOrderLabelModel labelInfo
                = CtraderOrderLabelModelFactory.GetOrderLabelInfo(executionEvent.Order.TradeData.Label);

            if (labelInfo == null || labelInfo.ProfileName != Profile.Name || slaveAccount == null)
                return;

            SymbolModel symbol
                = slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == executionEvent.Order.TradeData.SymbolId);

            if (symbol == null)
                return;

            // Looks up by the master ticket carried in the label first, then by the slave position
            // id from the event.
            if (!slaveAccount.MirrorOrders.TryGetValue(labelInfo.Id, out MetaTraderToCtraderMirrorOrderModel mirrorOrder))

                mirrorOrder = slaveAccount.MirrorOrders.Values.FirstOrDefault(iOrder =>
                    iOrder.SlaveOrder?.PositionId == executionEvent.GetId());

            if (mirrorOrder == null)
                return;

            switch (executionEvent.ExecutionType)
            {
                case ProtoOAExecutionType.OrderAccepted:
                case ProtoOAExecutionType.OrderFilled:
                case ProtoOAExecutionType.OrderReplaced:
                case ProtoOAExecutionType.OrderPartialFill:

                    // A new SlaveOrder starts at zero volume so that Update sets it from the
                    // event. WaitForSlaveOrder keeps waiting until that volume is non-zero.
                    if (mirrorOrder.SlaveOrder == null)
                        mirrorOrder.SlaveOrder = new CtraderOrderModel(executionEvent.Order) { Volume = 0 };

                    mirrorOrder.SlaveOrder.Update(executionEvent, symbol);

                    // An entry whose slave volume has dropped to zero or below is removed, except
                    // for stop-loss/take-profit order events, which leave the mirror in place.
                    if (executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit
                        && mirrorOrder.SlaveOrder.Volume <= 0)
                        slaveAccount.MirrorOrders.TryRemove(slaveAccount.MirrorOrders.FirstOrDefault(iEntry => iEntry.Value == mirrorOrder));

                    break;
                case ProtoOAExecutionType.OrderCancelled:

                    // Cancellations of stop-loss/take-profit orders also keep the mirror entry.
                    if (executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
                        slaveAccount.MirrorOrders.TryRemove(labelInfo.Id, out _);

                    break;
            }
        }


        /// <summary>
        /// Subscribes only to the streams some loaded slave needs, so an engine with demo slaves
        /// only never listens to the live stream.
        /// </summary>
        private void SubscribeToClients()
        {
            if (_slaveAccounts.Values.Where(iAccount
                    => iAccount.Model.IsLive).Any())
            {
                _liveClientExecutionEventDisposable
                    = SubscribeToClient(_apiService.LiveObservable);
            }

            if (_slaveAccounts.Values.Where(iAccount
                    => !iAccount.Model.IsLive).Any())
            {
                _demoClientExecutionEventDisposable
                    = SubscribeToClient(_apiService.DemoObservable);
            }
        }

        /// <summary>
        /// Only the listed exception types are reported and turned into false. Any other exception
        /// reaches the catch in the snapshot handler.
        /// </summary>
        private async Task<bool> FillSlaveAccountMirrorOrders(Mt4ToCtraderSlaveAccount account, MetaTraderOrderModel[] masterOrders)
        {
            try
            {
                await account.FillMirrorOrders(_profile, _accountsService, masterOrders);
            }
            catch (Exception ex) when (ex is ArgumentNullException or NullReferenceException 
                                           or TimeoutException or InvalidOperationException)
            {
                OnException?.Invoke(this, ex);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns at once when SlaveOrder exists with a non-zero volume. Otherwise it polls every
        /// 250 ms for up to 10 seconds, which is about 40 checks. On timeout it returns silently,
        /// so callers must check SlaveOrder again.
        /// </summary>
        private async ValueTask WaitForSlaveOrder(MetaTraderToCtraderMirrorOrderModel mirrorOrder)
        {
            if (mirrorOrder.SlaveOrder != null && mirrorOrder.SlaveOrder.Volume != 0)
                return;

            DateTimeOffset startTime = DateTimeOffset.Now;

            while ((mirrorOrder.SlaveOrder == null || mirrorOrder.SlaveOrder.Volume == 0)
                   && (DateTimeOffset.Now - startTime) < TimeSpan.FromSeconds(10))
            {
                await Task.Delay(250);
            }
        }

        /// <summary>
        /// Builds one amend request from the current master order: the recalculated volume, SL/TP
        /// as the per-symbol settings allow, the entry price in the field that matches the slave
        /// order type, and a future expiry. It is sent only when IsAnythingToAmend finds a
        /// difference.
        /// </summary>
        private async Task ModifyExistingPendingOrder(MetaTraderOrderModel order,
            MetaTraderToCtraderMirrorOrderModel mirrorOrder, ISymbol copySymbol,
            Mt4ToCtraderSlaveAccount slaveAccount, SymbolModel slaveSymbol)
        {
            long? volume = await slaveAccount.GetVolumeInUnits(order.Volume, order.Symbol, slaveSymbol, _accountsService, _client);

            if (volume == null)
                return;

            (bool modifyStopLoss, bool modifyTakeProfit) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

            double? stopLossPrice = modifyStopLoss
                ? order.GetStopLossInPrice(slaveAccount.ReverseTrading) : null;

            double? takeProfitPrice = modifyTakeProfit
                ? order.GetTakeProfitInPrice(slaveAccount.ReverseTrading) : null;

            var request = new ProtoOAAmendOrderReq
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                OrderId = mirrorOrder.SlaveOrder.OrderId,
                Volume = volume.Value
            };

            if (stopLossPrice.HasValue)
                request.StopLoss = stopLossPrice.Value;

            if (takeProfitPrice.HasValue)
                request.TakeProfit = takeProfitPrice.Value;

            if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Limit)
                request.LimitPrice = order.Price;
            else if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Stop)
                request.StopPrice = order.Price;

            if (order.ExpiryTime != null && order.ExpiryTime > DateTimeOffset.Now)
                request.ExpirationTimestamp = order.ExpiryTime.Value.ToUnixTimeMilliseconds();

            if (mirrorOrder.SlaveOrder.IsAnythingToAmend(request, slaveSymbol))
            {
                await _apiService.SendMessage(request,
                    request.PayloadType, slaveAccount.Model.IsLive);
            }
        }

        /// <summary>
        /// Sends a position SL/TP amend only when a permitted price differs from the slave's stored
        /// one, and IsAnythingToAmend confirms the change against the slave symbol.
        /// </summary>
        private async Task ModifyExistingPositionProtection(MetaTraderOrderModel order,
            MetaTraderToCtraderMirrorOrderModel mirrorOrder, Mt4ToCtraderSymbol copySymbol,
            Mt4ToCtraderSlaveAccount slaveAccount, SymbolModel slaveSymbol)
        {
            (bool modifyStopLoss, bool modifyTakeProfit) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

            double? stopLossPrice = modifyStopLoss
                ? order.GetStopLossInPrice(slaveAccount.ReverseTrading) : null;

            double? takeProfitPrice = modifyTakeProfit
                ? order.GetTakeProfitInPrice(slaveAccount.ReverseTrading) : null;

            if (stopLossPrice != mirrorOrder.SlaveOrder.StopLossInPrice
                || takeProfitPrice != mirrorOrder.SlaveOrder.TakeProfitInPrice)
            {
                var request = new ProtoOAAmendPositionSLTPReq
                {
                    CtidTraderAccountId = slaveAccount.AccountId,
                    PositionId = mirrorOrder.SlaveOrder.PositionId
                };

                if (stopLossPrice.HasValue)
                    request.StopLoss = stopLossPrice.Value;

                if (takeProfitPrice.HasValue)
                    request.TakeProfit = takeProfitPrice.Value;

                if (mirrorOrder.SlaveOrder.IsAnythingToAmend(request, slaveSymbol))
                {
                    await _apiService.SendMessage(request,
                        request.PayloadType, slaveAccount.Model.IsLive);
                }
            }
        }

        /// <summary>
        /// Created in TryStart only when some slave has a positive MinEquity, and disposed in
        /// TryStop.
        /// </summary>
        private System.Timers.Timer _minEquityCheckerTimer;
        /// <summary>
        /// For each slave below its minimum, it sets IsMinEquityReached, which the open, modify and
        /// snapshot-sync paths check. It then closes positions, cancels every other mirrored order,
        /// and reports the account through OnError. A failure is passed to OnException. The timer
        /// is started again in finally, but only while the engine runs.
        /// </summary>
        private async void MinEquityCheckerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!IsRunning)
                return;

            try
            {
                foreach ((_, Mt4ToCtraderSlaveAccount slaveAccount) in _slaveAccounts)
                {
                    // A MinEquity of zero turns the check off for that slave, and a slave already
                    // handled is not handled again.
                    if (slaveAccount.MinEquity == decimal.Zero || slaveAccount.IsMinEquityReached)
                        continue;

                    await slaveAccount.UpdateBalanceAndEquity(_accountsService);

                    // Equal equity counts as reached. For example, with MinEquity 1000, equity
                    // 1000.00 triggers the close.
                    if (slaveAccount.Equity > slaveAccount.MinEquity)
                        continue;

                    slaveAccount.IsMinEquityReached = true;

                    foreach ((long _, MetaTraderToCtraderMirrorOrderModel mirrorOrder) in slaveAccount.MirrorOrders)
                    {
                        // A mirror whose order was just sent waits for its slave order first.
                        await WaitForSlaveOrder(mirrorOrder);

                        if (mirrorOrder.SlaveOrder == null)
                            continue;

                        // A position is closed whatever order type it came from.
                        switch (mirrorOrder.SlaveOrder.IsPosition ? ProtoOAOrderType.Market : mirrorOrder.SlaveOrder.Type)
                        {
                            case ProtoOAOrderType.Market:
                            case ProtoOAOrderType.MarketRange:
                                await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume, 
                                    mirrorOrder.SlaveOrder);
                                // For market positions, continue only moves on to the next mirror,
                                // just like break does for the other order types.
                                continue;
                            default:
                                await CancelOrder(slaveAccount, mirrorOrder.SlaveOrder);
                                break;
                        }
                    }

                    StringBuilder messageBuilder = new StringBuilder();
                    messageBuilder.AppendLine("A slave account minimum equity loss has been reached and all of" +
                                              " its open positions/orders has been closed");
                    messageBuilder.AppendLine($"Slave Account ID: {slaveAccount.AccountId}");
                    messageBuilder.AppendLine($"Slave Account #: {slaveAccount.AccountNumber}");
                    messageBuilder.AppendLine($"Slave Account Broker: {slaveAccount.Model.BrokerName}");
                    messageBuilder.AppendLine("The profile will not execute any trading operation on effected account unless you restart the profile");

                    OnError?.Invoke(this, messageBuilder.ToString());
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
            finally
            {
                // Restarting here, and not through AutoReset, means the next check starts only
                // after this one ends, even when it throws.
                if (IsRunning)
                    (sender as System.Timers.Timer)?.Start();
            }
        }
    }
}
