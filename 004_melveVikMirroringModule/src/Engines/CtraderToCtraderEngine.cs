/*
 * Mirrors trading from one master account onto a set of slave accounts by sending Open API
 * requests through the shared message service. TryStart loads the master and slave account models
 * and tokens from the repositories, binds the profile's symbols to master symbols and registers
 * symbol mappings. It then subscribes to the live and/or demo execution streams and rebuilds the
 * mirror-order tables, syncing existing orders; any failure stops the engine again. Master
 * execution events fan out to execute, modify, cancel and close routines that act on every slave,
 * while slave execution events fill in the SlaveOrder half of each mirror pair. A self-rearming
 * timer flattens any slave whose equity falls to its minimum, and _slaveAccounts plus each slave's
 * MirrorOrders table are the state all these paths share.
 */
using melveVik.CtraderAccountsModule.Extensions;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Extensions;
using melveVik.MirroringModule.Factories;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.SymbolMappings;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.Utils;
using melveVik.Services.Data.Core;
using Google.Protobuf;
using OpenAPI;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Text;
using System.Timers;

namespace melveVik.MirroringModule.Engines
{
    /// <summary>
    /// Serves the single profile passed to its constructor. Running state, subscriptions and the
    /// equity timer all live on the instance, so stopping and starting again rebuilds everything
    /// from the repositories.
    /// </summary>
    public class CtraderToCtraderEngine : IEngine
    {
        /// <summary>
        /// Slaves active in the current run, keyed by AccountId. SetSlaveAccounts fills it, TryStop
        /// clears it, and slave execution events are matched against it by their
        /// CtidTraderAccountId. It is a concurrent dictionary because the reactive callbacks, the
        /// timer thread and RemoveSlaveAccount can all reach it.
        /// </summary>
        private readonly ConcurrentDictionary<long, CtraderToCtraderSlaveAccount> _slaveAccounts;
        private readonly IOpenApiService _apiService;
        private readonly ITradingAccountsService _accountsService;
        private readonly CtraderToCtraderProfile _profile;
        private readonly IEntityRepository<AccountModel> _accountsRepository;
        private readonly IEntityRepository<ProfileModel> _profilesRepository;
        /// <summary>
        /// Taken from the profile on every start. It stays null until the first SetMasterAccount
        /// call, which is why the subscription callback checks it before dispatching anything.
        /// </summary>
        private CtraderMasterAccount _masterAccount;
        /// <summary>
        /// Created only when a live account is in the profile, so it may stay null; TryStop
        /// disposes it with a null-conditional call.
        /// </summary>
        private IDisposable _liveClientExecutionEventDisposable;
        /// <summary>
        /// Same rule as the live subscription, for demo accounts.
        /// </summary>
        private IDisposable _demoClientExecutionEventDisposable;
        /// <summary>
        /// Exists only when some slave has a positive MinEquity. AutoReset is false, so each tick
        /// runs once and re-arms the timer itself when it finishes.
        /// </summary>
        private System.Timers.Timer? _minEquityCheckerTimer;
        /// <summary>
        /// Set for the whole stop-then-start sequence in TryRestart so that a second restart
        /// request during it returns false.
        /// </summary>
        private bool _isRestarting;

        public CtraderToCtraderEngine(CtraderToCtraderProfile profile, IEntityRepository<AccountModel> accountsRepository,
                                  IEntityRepository<ProfileModel> profilesRepository, IOpenApiService apiService, ITradingAccountsService accountsService)
        {
            _profile = profile;
            _accountsRepository = accountsRepository;
            _profilesRepository = profilesRepository;
            _apiService = apiService;
            _accountsService = accountsService;
            _slaveAccounts = new();
        }

        public event ErrorEventHandler? OnError;
        public event ExceptionEventHandler? OnException;
        public event StopEventHandler? OnStop;

        public IProfile Profile => _profile;
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Setup order matters. The master model must be loaded before SetSymbolModels reads its
        /// symbols, and the slaves must be loaded before SubscribeToClients inspects their IsLive
        /// flags. The subscription comes before TrySetAccountsClients so that execution events for
        /// orders sent while syncing are already being received.
        /// </summary>
        public async Task<bool> TryStart()
        {
            if (IsRunning)
            {
                return false;
            }

            // Set before any setup work so that an overlapping call returns false at once, and so
            // that TryStop on the failure paths below actually tears down; TryStop does nothing
            // when IsRunning is false.
            IsRunning = true;

            if (!await SetMasterAccount())
            {
                await TryStop();
                return false;
            }

            // Profile symbols that the master does not have keep a null Model. Both the master
            // handler and SyncOpenOrders only match symbols with a non-null Model, so those
            // symbols are never copied.
            SetSymbolModels();

            if (!await SetSlaveAccounts())
            {
                await TryStop();
                return false;
            }

            // The slave symbol mappings are registered before any execution event can reach the
            // handlers.
            SymbolMappingsReaderWriter.SetMappings(_profile.RelationalSlaveAccounts);
            // Subscribing here means master events can arrive while TrySetAccountsClients below is
            // still filling the mirror tables.
            SubscribeToClients();

            if (!await TrySetAccountsClients())
            {
                // TrySetAccountsClients has already raised OnException with the cause; this adds a
                // profile-level message.
                OnError?.Invoke(this, $"Couldn't start the profile because slave account(s) initialization has been failed");
                await TryStop();
                return false;
            }

            // No timer is created when every slave has MinEquity 0, so the equity check costs
            // nothing for profiles that do not use it.
            if (Profile.SlaveAccounts.Any(iSlaveAccount => iSlaveAccount.MinEquity > 0M))
            {
                _minEquityCheckerTimer = new()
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
        /// Runs on the thread pool and returns false when the engine is not running. Clearing
        /// _slaveAccounts makes every later lookup by account id miss, so handlers still in flight
        /// find no slaves to act on.
        /// </summary>
        public Task<bool> TryStop()
        {
            return Task.Run(() =>
            {
                if (!IsRunning)
                {
                    return false;
                }

                IsRunning = false;
                // Disposing stops future ticks. A tick already running sees IsRunning false in its
                // finally block and does not re-arm.
                _minEquityCheckerTimer?.Dispose();
                _liveClientExecutionEventDisposable?.Dispose();
                _demoClientExecutionEventDisposable?.Dispose();
                _slaveAccounts.Clear();

                return true;
            });
        }

        /// <summary>
        /// Only a running engine can be restarted. The result is TryStart's result, and the finally
        /// block clears the flag even if starting throws.
        /// </summary>
        public async Task<bool> TryRestart()
        {
            if (_isRestarting || !IsRunning)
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
        /// Called when the connection comes back. The profile is started again, and when that fails
        /// the engine is stopped and the failure is reported through OnStop with the profile name
        /// and type.
        /// </summary>
        public async Task OnConnection()
        {
            if (!await TryStart())
            {
                await TryStop();
                OnStop?.Invoke(this, $"Couldn't start back the profile {Profile.Name} ({Profile.Type}) after" +
                                    $" disconnection");
            }
        }

        /// <summary>
        /// TryStop returns false when not running anyway; the check only skips the thread-pool hop.
        /// </summary>
        public async Task OnDisconnection()
        {
            if (IsRunning)
            {
                await TryStop();
            }
        }

        /// <summary>
        /// Handles every execution event of the master account. Errored events are reported and
        /// dropped, and events without an order or for rejected orders are dropped silently. Only
        /// symbols that are in the profile, bound to a master symbol and selected are copied.
        /// Market orders are copied when filled, not when accepted, while pending orders are copied
        /// when accepted.
        /// </summary>
        private async Task MasterAccountExecutionStream_Handler(ProtoOAExecutionEvent executionEvent)
        {
            if (executionEvent.HasErrorCode || executionEvent.Order == null ||
                executionEvent.Order.OrderStatus == ProtoOAOrderStatus.OrderStatusRejected)
            {
                if (executionEvent.HasErrorCode)
                {
                    OnError?.Invoke(this, executionEvent.ErrorCode);
                }
                return;
            }

            // The match needs both the symbol id and a non-null Model, so symbols the master lacks
            // (see SetSymbolModels) never pass.
            var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.SymbolId == executionEvent.Order.TradeData.SymbolId &&
                                                                                                         iSymbol.Model != null);

            if (copySymbol == null || !copySymbol.IsSelected)
            {
                return;
            }

            switch (executionEvent.ExecutionType)
            {
                case ProtoOAExecutionType.OrderCancelled:
                    // A cancelled pending order is cancelled on the slaves. A cancelled
                    // StopLossTakeProfit order means protection was removed from a position, so it
                    // goes to the modify path instead.
                    if (executionEvent.Order.IsPending())
                    {
                        await CancelOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    else if (executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                    {
                        await ModifyOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    break;

                case ProtoOAExecutionType.OrderFilled:
                case ProtoOAExecutionType.OrderPartialFill:
                    // A closing fill reduces or closes a position and is mirrored as a close. Any
                    // other fill opens or adds to a position and is mirrored as a new order.
                    if (executionEvent.Order.ClosingOrder)
                    {
                        await CloseOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    else
                    {
                        await ExecuteOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    break;

                case ProtoOAExecutionType.OrderAccepted:
                    // Acceptance is the moment pending orders are placed on the slaves. An
                    // accepted StopLossTakeProfit order is a protection change on an existing
                    // position.
                    if (executionEvent.Order.IsPending())
                    {
                        await ExecuteOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    else if (executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                    {
                        await ModifyOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    break;

                case ProtoOAExecutionType.OrderReplaced:
                    // Replacements cover both amended pending orders and amended stop loss or take
                    // profit on positions; ModifyOrderOnSlaveAccounts switches on the order type.
                    await ModifyOrderOnSlaveAccounts(executionEvent, copySymbol);
                    break;
            }
        }

        /// <summary>
        /// Places the master's new order or fill on every eligible slave. For each slave it applies
        /// the equity, ignore-new-trades, order-type and trade-side filters, maps the symbol name,
        /// requires an enabled slave symbol and scales the volume. It builds the request through
        /// the profile, records the mirror pair, and then sends the request unless the fill belongs
        /// to an existing non-position order on a hedged account.
        /// </summary>
        private async Task ExecuteOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToCtraderSymbol copySymbol)
        {
            foreach ((long id, var slaveAccount) in _slaveAccounts)
            {
                if (slaveAccount.IsMinEquityReached || slaveAccount.IgnoreNewTrades)
                {
                    continue;
                }

                // StopLossTakeProfit orders pass even when the slave's type filter would reject
                // them, because they carry protection for a position rather than a new trade. The
                // same exception appears in every routine below.
                if (!slaveAccount.IsOrderTypeValid(executionEvent.Order) && executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
                {
                    continue;
                }

                if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Order.TradeData.TradeSide))
                {
                    continue;
                }

                // An empty result means the slave has no mapping for this symbol, so the order is
                // skipped for this slave only.
                var symbolName = slaveAccount.GetSymbol(copySymbol.Name);

                if (string.IsNullOrEmpty(symbolName))
                {
                    continue;
                }

                // Names are compared case-insensitively, and symbols whose trading mode is not
                // Enabled are treated as absent. For example, a mapped name of "eurusd" matches a
                // slave symbol "EURUSD" only while that symbol is tradable.
                var slaveSymbol = slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => symbolName.Equals(iSymbol.Name, StringComparison.OrdinalIgnoreCase) &&
                                                                                         iSymbol.TradingMode == ProtoOATradingMode.Enabled);

                if (slaveSymbol == null)
                {
                    continue;
                }

                long? volumeInUnits = await slaveAccount.GetVolumeInUnits(executionEvent.Order.GetVolume(), _masterAccount,
                                                     copySymbol.Model, slaveSymbol, _accountsService);

                // A null volume means GetVolumeInUnits could not produce a tradable size for this
                // slave, and the order is skipped rather than sent.
                if (!volumeInUnits.HasValue)
                {
                    continue;
                }

                // The mapping is passed only when the slave has mappings at all. A mapping of
                // another kind than CtraderSymbolMapping becomes null through the as-cast.
                ISymbolMapping? copySymbolMapping = slaveAccount.SymbolMappings != null ? slaveAccount.GetSymbolMapping(copySymbol.Name) : null;

                var request = _profile.GetCreateOrderMessage(executionEvent, slaveAccount.AccountId, slaveSymbol, volumeInUnits.Value,
                                                          slaveAccount.ReverseTrading, copySymbolMapping as CtraderSymbolMapping);

                CtraderToCtraderMirrorOrderModel mirrorOrder;
                bool executeOrder = true;

                // Fills of an id that is already mirrored add to it. On hedged accounts a position
                // fill reuses the slave's existing PositionId, so the volume is added to the same
                // slave position; it waits for the slave's first fill, as the modify path does, and
                // is skipped if none comes. Any other kind of order is recorded without sending. On
                // netted accounts the request goes out unchanged. A fill with no existing pair
                // starts a new one.
                if (!executionEvent.Order.IsPending())
                {
                    if (slaveAccount.MirrorOrders.TryGetValue(executionEvent.GetId(), out mirrorOrder))
                    {
                        if (slaveAccount.Model.Type != ProtoOAAccountType.Netted)
                        {
                            if (executionEvent.Order.IsPosition())
                            {
                                await WaitForSlaveOrder(mirrorOrder);

                                if (mirrorOrder.SlaveOrder == null)
                                {
                                    continue;
                                }

                                request.PositionId = mirrorOrder.SlaveOrder.PositionId;
                            }
                            else
                            {
                                executeOrder = false;
                            }
                        }
                    }
                    else
                    {
                        // The master copy starts at zero volume; the Update call below then takes
                        // its values from the event.
                        mirrorOrder = new CtraderToCtraderMirrorOrderModel
                        {
                            MasterOrder = new CtraderOrderModel(executionEvent.Order) { Volume = 0 }
                        };
                    }
                }
                else
                {
                    // Pending orders always start a new pair, keyed by the master order id.
                    mirrorOrder = new CtraderToCtraderMirrorOrderModel
                    {
                        MasterOrder = new CtraderOrderModel(executionEvent.Order) { Volume = 0 }
                    };
                }

                // Runs for both new and existing pairs, so an existing pair's master record
                // follows every fill.
                mirrorOrder.MasterOrder.Update(executionEvent, copySymbol.Model);
                // The pair is recorded before the request is sent so that the slave's execution
                // event, which can arrive quickly, finds an entry to attach its SlaveOrder to.
                // TryAdd keeps an existing entry, which here is the same object updated above.
                slaveAccount.MirrorOrders.TryAdd(executionEvent.GetId(), mirrorOrder);

                if (executeOrder)
                {
                    await _apiService.SendMessage(request, ProtoOAPayloadType.ProtoOaNewOrderReq, slaveAccount.Model.IsLive);
                }
            }
        }

        /// <summary>
        /// Mirrors changes to a master order onto the slave order in the same pair. Slaves whose
        /// minimum equity is reached, or that have no pair for this id, are skipped. It waits for
        /// the slave order to exist, then amends position protection for StopLossTakeProfit orders
        /// or amends volume, prices, protection and expiry for pending orders. The master record is
        /// updated last.
        /// </summary>
        private async Task ModifyOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToCtraderSymbol copySymbol)
        {
            foreach ((long id, var slaveAccount) in _slaveAccounts)
            {
                if (slaveAccount.IsMinEquityReached ||
                    !slaveAccount.MirrorOrders.TryGetValue(executionEvent.GetId(), out var mirrorOrder))
                {
                    continue;
                }

                // The slave's own execution event may still be on its way when the master amends
                // right after placing; this waits up to ten seconds for it.
                await WaitForSlaveOrder(mirrorOrder);

                if (mirrorOrder.SlaveOrder == null)
                {
                    continue;
                }

                if (!slaveAccount.IsOrderTypeValid(executionEvent.Order) && executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
                {
                    continue;
                }

                // The slave symbol is found by the id already on the slave order, not through the
                // name mapping, so the amendment always targets the symbol the order was placed
                // on.
                var slaveSymbol = slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == mirrorOrder.SlaveOrder.SymbolId);

                if (slaveSymbol == null)
                {
                    continue;
                }

                (bool slSet, bool tpSet) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

                // A null price means the slave's settings do not copy that level, and the request
                // then leaves it unset. Prices are computed for the slave symbol and flipped when
                // ReverseTrading is on.
                double? stopLossPrice = !slSet ? null : executionEvent.GetStopLossInPrice(slaveSymbol, slaveAccount.ReverseTrading);
                double? takeProfitPrice = !tpSet ? null : executionEvent.GetTakeProfitInPrice(slaveSymbol, slaveAccount.ReverseTrading);

                switch (executionEvent.Order.OrderType)
                {
                    case ProtoOAOrderType.StopLossTakeProfit:
                        // The trade side comes from the position, since the protection applies to
                        // it. A continue inside this switch moves on to the next slave and also
                        // skips the master update at the end of the loop body.
                        if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Position.TradeData.TradeSide))
                        {
                            continue;
                        }

                        // Amending needs a known slave position; a PositionId of 0 means none is
                        // recorded yet, and nothing is sent.
                        if (mirrorOrder.SlaveOrder != null && mirrorOrder.SlaveOrder.PositionId != 0)
                        {
                            // When a level is being set but the slave record has none yet, the
                            // comparison below is delayed by half a second so the record has time
                            // to change before it is read.
                            if ((stopLossPrice.HasValue && !mirrorOrder.SlaveOrder.StopLossInPrice.HasValue) ||
                                (takeProfitPrice.HasValue && !mirrorOrder.SlaveOrder.TakeProfitInPrice.HasValue))
                            {
                                await Task.Delay(500);
                            }

                            var request = new ProtoOAAmendPositionSLTPReq()
                            {
                                CtidTraderAccountId = slaveAccount.AccountId,
                                PositionId = mirrorOrder.SlaveOrder.PositionId,
                                GuaranteedStopLoss = executionEvent.Order.TradeData.GuaranteedStopLoss
                            };

                            if (stopLossPrice.HasValue)
                            {
                                request.StopLoss = stopLossPrice.Value;
                                // The trailing flag and trigger method are only meaningful
                                // together with a stop loss, so they are sent only with one.
                                request.TrailingStopLoss = executionEvent.Order.TrailingStopLoss;
                                request.StopLossTriggerMethod = executionEvent.Position.StopLossTriggerMethod;
                            }

                            if (takeProfitPrice.HasValue)
                            {
                                request.TakeProfit = takeProfitPrice.Value;
                            }

                            // The request goes out only when it differs from the slave's current
                            // values, so repeated master events do not produce duplicate
                            // amendments.
                            if (mirrorOrder.SlaveOrder.IsAnythingToAmend(request, slaveSymbol))
                            {
                                await _apiService.SendMessage(request, ProtoOAPayloadType.ProtoOaAmendPositionSltpReq, slaveAccount.Model.IsLive);
                            }
                        }
                        break;

                    // Pending orders are amended in full. The volume is rescaled from the master's
                    // current volume and the entry price follows the master.
                    case ProtoOAOrderType.Limit:
                    case ProtoOAOrderType.Stop:
                    case ProtoOAOrderType.StopLimit:
                        if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Order.TradeData.TradeSide))
                        {
                            continue;
                        }

                        // An OrderId of 0 means the slave order id is not known yet, and nothing
                        // is sent.
                        if (mirrorOrder.SlaveOrder != null && mirrorOrder.SlaveOrder.OrderId != 0)
                        {
                            long? volumeInUnits = await slaveAccount.GetVolumeInUnits(executionEvent.Order.GetVolume(), _masterAccount,
                                                                  copySymbol.Model, slaveSymbol, _accountsService);

                            if (!volumeInUnits.HasValue)
                            {
                                continue;
                            }

                            var request = new ProtoOAAmendOrderReq()
                            {
                                CtidTraderAccountId = slaveAccount.AccountId,
                                OrderId = mirrorOrder.SlaveOrder.OrderId,
                                Volume = volumeInUnits.Value,
                                GuaranteedStopLoss = executionEvent.Order.TradeData.GuaranteedStopLoss
                            };

                            if (stopLossPrice.HasValue)
                            {
                                request.StopLoss = stopLossPrice.Value;
                                request.TrailingStopLoss = executionEvent.Order.TrailingStopLoss;
                            }

                            if (takeProfitPrice.HasValue)
                            {
                                request.TakeProfit = takeProfitPrice.Value;
                            }

                            var price = executionEvent.Order.GetPrice();

                            // The price field is chosen by the slave order's type: Limit uses
                            // LimitPrice, while Stop and StopLimit use StopPrice with the master's
                            // trigger method.
                            if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Limit)
                            {
                                request.LimitPrice = price;
                            }
                            else if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Stop ||
                                     mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.StopLimit)
                            {
                                request.StopPrice = price;
                                request.StopTriggerMethod = executionEvent.Order.StopTriggerMethod;

                                if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.StopLimit)
                                {
                                    // The master's slippage is cast to int for the request field.
                                    request.SlippageInPoints = (int)executionEvent.Order.SlippageInPoints;
                                }
                            }

                            // Expiry is copied only when the master order has one.
                            if (executionEvent.Order.HasExpirationTimestamp)
                            {
                                request.ExpirationTimestamp = executionEvent.Order.ExpirationTimestamp;
                            }

                            if (mirrorOrder.SlaveOrder.IsAnythingToAmend(request, slaveSymbol))
                            {
                                await _apiService.SendMessage(request, ProtoOAPayloadType.ProtoOaAmendOrderReq, slaveAccount.Model.IsLive);
                            }
                        }
                        break;
                }

                // Reached for every slave not skipped by a continue above, whether or not an
                // amendment was sent, so the next event is compared against the latest master
                // state.
                mirrorOrder.MasterOrder!.Update(executionEvent, copySymbol.Model);
            }
        }

        /// <summary>
        /// Cancels the slave counterpart of a cancelled master pending order. The pair is not
        /// removed here; the slave handler removes it when the slave's own OrderCancelled event
        /// arrives.
        /// </summary>
        private async Task CancelOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToCtraderSymbol copySymbol)
        {
            foreach ((long id, var slaveAccount) in _slaveAccounts)
            {
                // Slaves without a pair, or whose trade-side filter rejects the order, are
                // skipped.
                if (!slaveAccount.MirrorOrders.TryGetValue(executionEvent.GetId(), out var mirrorOrder) ||
                    !slaveAccount.IsOrderTradeSideValid(executionEvent.Order.TradeData.TradeSide))
                {
                    continue;
                }

                // If the master cancels right after placing, the slave order may not be known yet;
                // this gives it up to ten seconds.
                await WaitForSlaveOrder(mirrorOrder);

                if (mirrorOrder.SlaveOrder == null)
                {
                    continue;
                }

                if (!slaveAccount.IsOrderTypeValid(executionEvent.Order) && executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
                {
                    continue;
                }

                // The cancel targets the slave's OrderId recorded by the slave handler.
                await CancelOrder(slaveAccount, mirrorOrder.SlaveOrder);
                mirrorOrder.MasterOrder!.Update(executionEvent, copySymbol.Model);
                mirrorOrder = null!;
            }
        }

        /// <summary>
        /// Mirrors a master close onto each slave position in proportion to what the master closed.
        /// A master position left at zero volume closes the whole slave position. Otherwise the
        /// slave closes the same fraction of its own volume, normalized to the slave symbol.
        /// </summary>
        private async Task CloseOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToCtraderSymbol copySymbol)
        {
            foreach ((long id, var slaveAccount) in _slaveAccounts)
            {
                if (!slaveAccount.MirrorOrders.TryGetValue(executionEvent.GetId(), out var mirrorOrder) ||
                    !slaveAccount.IsOrderTradeSideValid(executionEvent.Position.TradeData.TradeSide))
                {
                    continue;
                }

                await WaitForSlaveOrder(mirrorOrder);

                if (mirrorOrder.SlaveOrder == null)
                {
                    continue;
                }

                var slaveSymbol = slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == mirrorOrder.SlaveOrder.SymbolId);

                if (slaveSymbol == null)
                {
                    continue;
                }

                if (!slaveAccount.IsOrderTypeValid(executionEvent.Order) && executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
                {
                    continue;
                }

                long closeVolume;

                // Remaining master volume of zero means a full close, so the slave's recorded
                // volume is used as is, without rescaling or normalizing.
                if (executionEvent.Position.TradeData.Volume == 0)
                {
                    closeVolume = mirrorOrder.SlaveOrder.Volume;
                }
                else
                {
                    // A fraction of the position, where 1 means all of it; anything above 1 is
                    // reported and skipped for this slave.
                    decimal closedVolumePercent = executionEvent.GetClosedVolumePercent();

                    if (closedVolumePercent > 1)
                    {
                        OnError?.Invoke(this, $"Position close attempt failed because of invalid" +
                                              $" percentage closed volume: {closedVolumePercent}," +
                                              $" remaining volume was: {executionEvent.Position.TradeData.Volume}," +
                                              $" close volume was: {executionEvent.Order.ExecutedVolume}");
                        continue;
                    }

                    // Example: a slave volume of 30001 with a fraction of 0.5 gives 15000.5, and
                    // Convert.ToInt64 rounds to the even neighbour 15000 before NormalizeVolume
                    // fits it to the slave symbol.
                    long volume = Convert.ToInt64(mirrorOrder.SlaveOrder.Volume * closedVolumePercent);
                    closeVolume = slaveAccount.NormalizeVolume(volume, slaveSymbol);
                }

                // ClosePosition caps the volume at the slave's recorded volume, so normalization
                // cannot close more than is held.
                await ClosePosition(slaveAccount, closeVolume, mirrorOrder.SlaveOrder);
                mirrorOrder.MasterOrder!.Update(executionEvent, copySymbol.Model);
            }
        }

        /// <summary>
        /// Keeps the slave half of each mirror pair current from the slave's own execution events.
        /// Only events for running slaves whose order label parses to this profile's name are used,
        /// and the pair is found by the id carried in the label. This is the only place SlaveOrder
        /// is created, and the waits in the modify, cancel and close paths depend on it.
        /// </summary>
        private void SlaveAccountExecutionStream_Handler(ProtoOAExecutionEvent executionEvent)
        {
            if (executionEvent.HasErrorCode)
            {
                OnError?.Invoke(this, executionEvent.ErrorCode);
                return;
            }

            if (executionEvent.Order == null)
            {
                return;
            }

            if (!_slaveAccounts.TryGetValue(executionEvent.CtidTraderAccountId, out var slaveAccount))
            {
                return;
            }

            // The label is how a slave order is tied back to the master order and profile; orders
            // without a parsable label, or from another profile, are ignored.
            var orderLabelModel = CtraderOrderLabelModelFactory.GetOrderLabelInfo(executionEvent.Order.TradeData.Label);

            if (orderLabelModel == null || orderLabelModel.ProfileName != Profile.Name || slaveAccount == null)
            {
                return;
            }

            var slaveSymbol = slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == executionEvent.Order.TradeData.SymbolId);

            // Events for orders with no pair are dropped, so slave orders placed outside this
            // engine never enter the tables.
            if (slaveSymbol == null || !slaveAccount.MirrorOrders.TryGetValue(orderLabelModel.Id, out var mirrorOrderModel))
            {
                return;
            }

            switch (executionEvent.ExecutionType)
            {
                case ProtoOAExecutionType.OrderAccepted:
                case ProtoOAExecutionType.OrderFilled:
                case ProtoOAExecutionType.OrderReplaced:
                case ProtoOAExecutionType.OrderPartialFill:
                    // The first event creates the slave record with zero volume and the Update
                    // call fills it in; later events update the same record.
                    mirrorOrderModel.SlaveOrder ??= new CtraderOrderModel(executionEvent.Order) { Volume = 0 };
                    mirrorOrderModel.SlaveOrder.Update(executionEvent, slaveSymbol);

                    // A non-protection order whose volume is no longer positive is gone, for
                    // example a fully closed position, so its pair is dropped. StopLossTakeProfit
                    // events never remove the pair, since the position itself stays open.
                    if (executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit &&
                        mirrorOrderModel.SlaveOrder.Volume <= 0)
                    {
                        slaveAccount.MirrorOrders.TryRemove(orderLabelModel.Id, out _);
                    }
                    break;

                case ProtoOAExecutionType.OrderCancelled:
                    // A cancelled StopLossTakeProfit order only removes protection, so the pair is
                    // kept. Any other cancellation ends the pair.
                    if (executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
                    {
                        slaveAccount.MirrorOrders.TryRemove(orderLabelModel.Id, out _);
                    }
                    break;
            }
        }

        /// <summary>
        /// Removes the slave both from the profile's account list and from the running set, so
        /// later events skip it. No requests are sent, so its open orders and positions are left as
        /// they are.
        /// </summary>
        public void RemoveSlaveAccount(long id)
        {
            var slaveAccount = _profile.RelationalSlaveAccounts.FirstOrDefault(iAccount => iAccount.AccountId == id);

            if (slaveAccount != null)
            {
                Profile.SlaveAccounts.Remove(slaveAccount);
            }

            _slaveAccounts.TryRemove(id, out _);
        }

        /// <summary>
        /// Loads the master model and token from the repositories and prepares the master for
        /// FillMirrorOrders. Returns false with an error message when either is missing.
        /// </summary>
        private async Task<bool> SetMasterAccount()
        {
            _masterAccount = _profile.RelationalMasterAccount;

            // The whole account list is read and searched by id. The continuation runs only when
            // the read completes successfully; otherwise it is cancelled and awaiting it throws.
            _masterAccount.Model = await _accountsRepository.GetAll()
                                        .ContinueWith(task => task.Result.FirstOrDefault(account => account.Id == _masterAccount.AccountId),
                                                      TaskContinuationOptions.OnlyOnRanToCompletion);

            if (_masterAccount.Model == null)
            {
                OnError?.Invoke(this, $"Couldn't get the {_masterAccount.AccountNumber} master account model from database");
                return false;
            }

            // The token comes from the profile record whose UserId matches the account's owner.
            _masterAccount.Token = await _profilesRepository.GetAll()
                                        .ContinueWith(task => task.Result.FirstOrDefault(profile => profile.UserId == _masterAccount.Model.UserId)?.Token,
                                                      TaskContinuationOptions.OnlyOnRanToCompletion);

            if (_masterAccount.Token == null)
            {
                OnError?.Invoke(this, $"Couldn't get the {_masterAccount.AccountNumber} master account token from database");
                return false;
            }

            // The token is copied onto the account model's profile, and the cached orders are
            // cleared so FillMirrorOrders rebuilds them from scratch.
            _masterAccount.Model.ProfileModel!.Token = _masterAccount.Token;
            _masterAccount.Orders.Clear();

            // Its return value is not used; the call runs for its effect on the accounts service.
            await _accountsService.GetAccountModelById(_masterAccount.Model.Id, true);

            return true;
        }

        /// <summary>
        /// Binds each profile symbol to the master's symbol with the same id, or to null when the
        /// master has none.
        /// </summary>
        private void SetSymbolModels()
        {
            foreach (var copySymbol in _profile.RelationalSymbols)
            {
                copySymbol.Model = _masterAccount.Model!.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == copySymbol.SymbolId);
            }
        }

        /// <summary>
        /// Loads every slave's model and token the same way as the master and adds the slave to the
        /// running set. The first missing model or token stops the loop and returns false; slaves
        /// already added are cleared by the TryStop that follows.
        /// </summary>
        private async Task<bool> SetSlaveAccounts()
        {
            foreach (var slaveAccount in _profile.RelationalSlaveAccounts)
            {
                slaveAccount.Model = await _accountsRepository.GetAll()
                                         .ContinueWith(task => task.Result.FirstOrDefault(account => account.Id == slaveAccount.AccountId),
                                                       TaskContinuationOptions.OnlyOnRanToCompletion);

                if (slaveAccount.Model == null)
                {
                    OnError?.Invoke(this, $"Couldn't get the {slaveAccount.AccountNumber} slave account" +
                                           " model from database");
                    return false;
                }

                // Rebuilds the slave's symbol list from its account model on every start.
                slaveAccount.Symbols = slaveAccount.Model.Symbols.Select(iSymbol => new CtraderSymbol
                {
                    Model = iSymbol,
                    SymbolId = iSymbol.Id,
                    Name = iSymbol.Name
                }).ToArray();


                slaveAccount.Token = await _profilesRepository.GetAll()
                                         .ContinueWith(task => task.Result.FirstOrDefault(profile => profile.UserId == slaveAccount.Model.UserId)?.Token,
                                                       TaskContinuationOptions.OnlyOnRanToCompletion);

                if (slaveAccount.Token == null)
                {
                    OnError?.Invoke(this, $"Couldn't get the {slaveAccount.AccountNumber} slave account" +
                                           " token from database");
                    return false;
                }

                slaveAccount.Model.ProfileModel!.Token = slaveAccount.Token;
                // Pairs from an earlier run are cleared here; FillMirrorOrders rebuilds them from
                // the live state.
                slaveAccount.MirrorOrders.Clear();

                await _accountsService.GetAccountModelById(slaveAccount.Model.Id, true);
                _slaveAccounts.TryAdd(slaveAccount.AccountId, slaveAccount);
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the mirror tables and syncs each slave with the master. The master's orders are
        /// filled first because every slave's FillMirrorOrders receives them. Slaves whose minimum
        /// equity is reached get their tables filled but are not synced. Any exception is reported
        /// through OnException and returns false, which makes TryStart stop the engine.
        /// </summary>
        private async Task<bool> TrySetAccountsClients()
        {
            try
            {
                await _masterAccount.FillMirrorOrders(Profile, _accountsService);

                foreach ((long id, var account) in _slaveAccounts)
                {
                    await account.FillMirrorOrders(_profile, _accountsService, _masterAccount.Orders.Values.ToArray());

                    if (account.IsMinEquityReached)
                    {
                        continue;
                    }

                    // Open sync places or adjusts slave orders to match the master; closed sync
                    // then removes slave orders whose master is gone.
                    if (account.SyncOpenOrders)
                    {
                        await SyncOpenOrders(account);
                    }

                    if (account.SyncClosedOrders)
                    {
                        await SyncClosedOrders(account);
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                OnException?.Invoke(this, exception);
                return false;
            }
        }

        /// <summary>
        /// Routes execution events from one stream to the master or slave handler by account id;
        /// events for accounts outside the profile are ignored. The async lambda is not awaited by
        /// Rx, so the next event can be handled before this one's awaits finish; this is why the
        /// modify, cancel and close paths poll for the slave order. Exceptions are caught here
        /// because nothing upstream observes them.
        /// </summary>
        private IDisposable SubscribeToClient(IObservable<IMessage> observable)
        {
            return observable.OfType<ProtoOAExecutionEvent>().Subscribe(async (ProtoOAExecutionEvent executionEvent) =>
            {
                if (_masterAccount == null || _masterAccount.Model == null)
                {
                    return;
                }

                try
                {
                    if (executionEvent.CtidTraderAccountId == _masterAccount.AccountId)
                    {
                        await MasterAccountExecutionStream_Handler(executionEvent);
                    }
                    else
                    {
                        if (_profile.RelationalSlaveAccounts.Any(iSlave => iSlave.AccountId == executionEvent.CtidTraderAccountId))
                        {
                            SlaveAccountExecutionStream_Handler(executionEvent);
                        }
                    }
                }
                catch (Exception exception)
                {
                    OnException?.Invoke(this, exception);
                }
            });
        }

        /// <summary>
        /// The live or demo connection is chosen by the slave account's IsLive flag.
        /// </summary>
        private async Task CancelOrder(CtraderToCtraderSlaveAccount slaveAccount, CtraderOrderModel orderInfo)
        {
            var request = new ProtoOACancelOrderReq()
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                OrderId = orderInfo.OrderId
            };

            await _apiService.SendMessage(request, request.PayloadType, slaveAccount.Model!.IsLive);
        }

        /// <summary>
        /// Closes part or all of a slave position. Example: a request for 12000 against a recorded
        /// volume of 10000 sends 10000.
        /// </summary>
        private async Task ClosePosition(CtraderToCtraderSlaveAccount slaveAccount, long volume, CtraderOrderModel orderInfo)
        {
            var request = new ProtoOAClosePositionReq()
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                Volume = volume > orderInfo.Volume ? orderInfo.Volume : volume,
                PositionId = orderInfo.PositionId
            };

            await _apiService.SendMessage(request, request.PayloadType, slaveAccount.Model!.IsLive);
        }

        /// <summary>
        /// One engine can listen to both streams; each is subscribed only when the master or some
        /// slave is on that kind of account.
        /// </summary>
        private void SubscribeToClients()
        {
            if (_slaveAccounts.Values.Where(iAccount => iAccount.Model!.IsLive).Any() ||
                _masterAccount.Model!.IsLive)
            {
                _liveClientExecutionEventDisposable = SubscribeToClient(_apiService.LiveObservable);
            }

            if (_slaveAccounts.Values.Where(iAccount => !iAccount.Model!.IsLive).Any() ||
                !_masterAccount.Model!.IsLive)
            {
                _demoClientExecutionEventDisposable = SubscribeToClient(_apiService.DemoObservable);
            }
        }

        /// <summary>
        /// Polls every 250 ms until the slave record exists with a nonzero volume, for at most ten
        /// seconds, or about forty polls. It returns either way, so callers check SlaveOrder for
        /// null themselves.
        /// </summary>
        private async Task WaitForSlaveOrder(CtraderToCtraderMirrorOrderModel mirrorOrder)
        {
            var startTime = DateTimeOffset.Now;

            while ((mirrorOrder.SlaveOrder == null || mirrorOrder.SlaveOrder.Volume == 0) &&
                    (DateTimeOffset.Now - startTime) < TimeSpan.FromSeconds(10))
            {
                await Task.Delay(250);
            }
        }

        /// <summary>
        /// Brings one slave in line with the master's current orders at start. Each master order
        /// goes through the same filters as a live copy. Orders that already match in volume,
        /// protection, expiry, trailing flag and trigger method are left alone, and differing ones
        /// are amended, reduced or topped up. Master orders with no counterpart are placed as new
        /// orders unless the slave ignores new trades.
        /// </summary>
        private async Task SyncOpenOrders(CtraderToCtraderSlaveAccount slaveAccount)
        {
            foreach ((long orderId, var order) in _masterAccount.Orders)
            {
                if (!slaveAccount.IsOrderTradeSideValid(order.TradeSide))
                {
                    continue;
                }

                var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.SymbolId == order.SymbolId &&
                                                                                                 iSymbol.Model != null);

                if (copySymbol == null || !copySymbol.IsSelected || !slaveAccount.IsOrderTypeValid(order.Type))
                {
                    continue;
                }

                var symbolName = slaveAccount.GetSymbol(copySymbol.Name);

                if (string.IsNullOrEmpty(symbolName))
                {
                    continue;
                }

                var slaveSymbol = slaveAccount.Model.Symbols.FirstOrDefault(iSymbol => symbolName.Equals(iSymbol.Name, StringComparison.OrdinalIgnoreCase) &&
                                                                                         iSymbol.TradingMode == ProtoOATradingMode.Enabled);

                if (slaveSymbol == null)
                {
                    continue;
                }

                long? volumeInUnits = await slaveAccount.GetVolumeInUnits(order.Volume, _masterAccount,
                                                                        copySymbol.Model, slaveSymbol, _accountsService);

                if (!volumeInUnits.HasValue)
                {
                    continue;
                }

                // Pairs are matched by reference to the master order object that FillMirrorOrders
                // stored, not by id.
                var mirrorOrder = slaveAccount.MirrorOrders.Values.FirstOrDefault(iOrder => iOrder.MasterOrder == order);
                // These prices are computed with the master symbol and ReverseTrading, and the
                // match test below compares them against the slave's recorded prices.
                double? stopLossPrice = order.GetStopLossInPrice(copySymbol.Model, slaveAccount.ReverseTrading);
                double? takeProfitPrice = order.GetTakeProfitInPrice(copySymbol.Model, slaveAccount.ReverseTrading);

                if (mirrorOrder != null && mirrorOrder.SlaveOrder.Volume == volumeInUnits.Value &&
                    mirrorOrder.SlaveOrder.StopLossInPrice == stopLossPrice &&
                    mirrorOrder.SlaveOrder.TakeProfitInPrice == takeProfitPrice &&
                    mirrorOrder.SlaveOrder.ExpiryTime == order.ExpiryTime &&
                    mirrorOrder.SlaveOrder.TrailingStopLoss == order.TrailingStopLoss &&
                    mirrorOrder.SlaveOrder.StopTriggerMethod == order.StopTriggerMethod)
                {
                    continue;
                }

                if (mirrorOrder != null)
                {
                    // For positions, protection is amended when it differs. A smaller target
                    // volume is reached by closing the difference, and an equal one needs nothing
                    // more. A larger target falls through and adds the remainder.
                    if (order.IsPosition)
                    {
                        if (mirrorOrder.SlaveOrder.StopLossInPrice != stopLossPrice ||
                            mirrorOrder.SlaveOrder.TakeProfitInPrice != takeProfitPrice ||
                            mirrorOrder.SlaveOrder.TrailingStopLoss != order.TrailingStopLoss ||
                            mirrorOrder.SlaveOrder.StopTriggerMethod != order.StopTriggerMethod)
                        {
                            await ModifyExistingPositionProtection(order, mirrorOrder, copySymbol, slaveAccount, slaveSymbol);
                        }

                        if (volumeInUnits.Value < mirrorOrder.SlaveOrder.Volume)
                        {
                            // Example: a target of 20000 units against 30000 held closes 10000.
                            await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume - volumeInUnits.Value, mirrorOrder.SlaveOrder);
                            continue;
                        }
                        else if (volumeInUnits.Value == mirrorOrder.SlaveOrder.Volume)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Pending orders are amended as a whole and never re-placed.
                        await ModifyExistingPendingOrder(order, mirrorOrder, copySymbol, slaveAccount, slaveSymbol);
                        continue;
                    }

                    // The remaining difference, already in slave units, is placed as an additional
                    // order on the same position below.
                    volumeInUnits = volumeInUnits.Value - mirrorOrder.SlaveOrder.Volume;

                    if (!volumeInUnits.HasValue)
                    {
                        continue;
                    }
                }

                // Only adjustments to existing pairs happen above this point; new trades are
                // suppressed when the slave ignores them.
                if (slaveAccount.IgnoreNewTrades)
                {
                    continue;
                }

                if (!slaveAccount.IsOrderTypeValid(order.Type) && order.Type != ProtoOAOrderType.StopLossTakeProfit)
                {
                    continue;
                }

                ISymbolMapping? copySymbolMapping = slaveAccount.SymbolMappings != null ? slaveAccount.GetSymbolMapping(copySymbol.Name) : null;

                var request = _profile.GetCreateOrderMessage(order, slaveAccount.AccountId, slaveSymbol, volumeInUnits.Value,
                                                          slaveAccount.ReverseTrading, copySymbolMapping as CtraderSymbolMapping);

                if (order.IsPosition)
                {
                    // On hedged accounts an existing pair gets its PositionId on the request so
                    // the volume joins that position. On netted accounts, or without a pair, a new
                    // pair is made; TryAdd keeps any existing entry under the same id.
                    if (mirrorOrder != null && slaveAccount.Model.Type != ProtoOAAccountType.Netted)
                    {
                        request.PositionId = mirrorOrder.SlaveOrder.PositionId;
                    }
                    else
                    {
                        mirrorOrder = new CtraderToCtraderMirrorOrderModel { MasterOrder = order };
                    }
                }
                else
                {
                    mirrorOrder = new CtraderToCtraderMirrorOrderModel { MasterOrder = order };
                }

                // Recorded before sending, so the slave's execution event finds the pair.
                slaveAccount.MirrorOrders.TryAdd(orderId, mirrorOrder);
                await _apiService.SendMessage(request, request.PayloadType, slaveAccount.Model.IsLive);
            }
        }

        /// <summary>
        /// Amends stop loss and take profit on a slave position during sync, subject to the slave's
        /// SL/TP copy settings. The trailing flag and trigger method are added only when the master
        /// order has them and a stop loss is being sent. Nothing is sent when IsAnythingToAmend
        /// finds no difference.
        /// </summary>
        private async Task ModifyExistingPositionProtection(CtraderOrderModel order, CtraderToCtraderMirrorOrderModel mirrorOrder,
                                                           CtraderToCtraderSymbol copySymbol, CtraderSlaveAccount slaveAccount, SymbolModel slaveSymbol)
        {
            (bool slSet, bool tpSet) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

            double? stopLossPrice = !slSet ? null : order.GetStopLossInPrice(slaveSymbol, slaveAccount.ReverseTrading);
            double? takeProfitPrice = !tpSet ? null : order.GetTakeProfitInPrice(slaveSymbol, slaveAccount.ReverseTrading);

            var request = new ProtoOAAmendPositionSLTPReq()
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                PositionId = mirrorOrder.SlaveOrder.PositionId,
                GuaranteedStopLoss = order.TradeData.GuaranteedStopLoss
            };

            if (stopLossPrice.HasValue)
            {
                request.StopLoss = stopLossPrice.Value;

                if (order.TrailingStopLoss.HasValue)
                {
                    request.TrailingStopLoss = order.TrailingStopLoss.Value;
                }

                if(order.StopLossTriggerMethod.HasValue)
                {
                    request.StopLossTriggerMethod = order.StopLossTriggerMethod.Value;
                }
            }

            if (takeProfitPrice.HasValue)
            {
                request.TakeProfit = takeProfitPrice.Value;
            }

            if (mirrorOrder.SlaveOrder.IsAnythingToAmend(request, slaveSymbol))
            {
                await _apiService.SendMessage(request, request.PayloadType, slaveAccount.Model!.IsLive);
            }
        }

        /// <summary>
        /// Amends a slave pending order during sync to match the master's current volume,
        /// protection, entry price, trigger method, slippage and expiry. When no tradable volume
        /// results, nothing is sent. The price field is chosen by the slave order's type, as in the
        /// live modify path.
        /// </summary>
        private async Task ModifyExistingPendingOrder(CtraderOrderModel order, CtraderToCtraderMirrorOrderModel mirrorOrder,
                                               CtraderToCtraderSymbol copySymbol, CtraderToCtraderSlaveAccount slaveAccount,
                                               SymbolModel slaveSymbol)
        {
            long? volumeInUnits = await slaveAccount.GetVolumeInUnits(order.Volume, _masterAccount,
                                                                    copySymbol.Model, slaveSymbol, _accountsService);

            if (!volumeInUnits.HasValue)
            {
                return;
            }

            var request = new ProtoOAAmendOrderReq()
            {
                CtidTraderAccountId = slaveAccount.AccountId,
                OrderId = mirrorOrder.SlaveOrder.OrderId,
                Volume = volumeInUnits.Value,
                GuaranteedStopLoss = order.TradeData.GuaranteedStopLoss
            };

            (bool slSet, bool tpSet) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

            double? stopLossPrice = !slSet ? null : order.GetStopLossInPrice(slaveSymbol, slaveAccount.ReverseTrading);

            if (stopLossPrice.HasValue)
            {
                request.StopLoss = stopLossPrice.Value;

                if (order.TrailingStopLoss.HasValue)
                {
                    request.TrailingStopLoss = order.TrailingStopLoss.Value;
                }
            }

            double? takeProfitPrice = !tpSet ? null : order.GetTakeProfitInPrice(slaveSymbol, slaveAccount.ReverseTrading);

            if (takeProfitPrice.HasValue)
            {
                request.TakeProfit = takeProfitPrice.Value;
            }

            if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Limit)
            {
                request.LimitPrice = order.Price;
            }
            else if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.Stop ||
                     mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.StopLimit)
            {
                request.StopPrice = order.Price;

                request.StopTriggerMethod = order.StopTriggerMethod;

                if (mirrorOrder.SlaveOrder.Type == ProtoOAOrderType.StopLimit)
                {
                    request.SlippageInPoints = (int)order.SlippageInPoints;
                }
            }

            if (order.ExpiryTime.HasValue)
            {
                // The master's expiry is stored as a DateTimeOffset, while the request takes Unix
                // milliseconds.
                request.ExpirationTimestamp = order.ExpiryTime.Value.ToUnixTimeMilliseconds();
            }

            if (mirrorOrder.SlaveOrder.IsAnythingToAmend(request, slaveSymbol))
            {
                await _apiService.SendMessage(request, request.PayloadType, slaveAccount.Model!.IsLive);
            }
        }

        /// <summary>
        /// Pairs left without a MasterOrder after FillMirrorOrders are slave orders whose master
        /// counterpart no longer exists. Positions are closed in full and pending orders are
        /// cancelled.
        /// </summary>
        private async Task SyncClosedOrders(CtraderToCtraderSlaveAccount account)
        {
            foreach ((long orderId, var mirrorOrder) in account.MirrorOrders)
            {
                if (mirrorOrder.MasterOrder != null)
                {
                    continue;
                }

                if (mirrorOrder.SlaveOrder!.IsPosition)
                {
                    await ClosePosition(account, mirrorOrder.SlaveOrder.Volume, mirrorOrder.SlaveOrder);
                }
                else
                {
                    await CancelOrder(account, mirrorOrder.SlaveOrder);
                }
            }
        }

        /// <summary>
        /// Runs once per second while the engine runs. A slave with MinEquity 0, or one that has
        /// already reached it, is not checked.
        /// An equity at or below the minimum marks the slave as reached, closes every mirrored
        /// position, cancels every mirrored pending order and reports it through OnError. Example:
        /// with MinEquity 1000, an equity of 1000 triggers and 1000.01 does not. The reached flag
        /// stops new copies and modifications for that slave. A failure is passed to OnException.
        /// </summary>
        private async void MinEquityCheckerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!IsRunning)
            {
                return;
            }

            try
            {
                foreach ((long id, var slaveAccount) in _slaveAccounts)
                {
                    if (slaveAccount.MinEquity > 0) await slaveAccount.UpdateBalanceAndEquity(_accountsService);
                    if (slaveAccount.MinEquity == 0 || slaveAccount.IsMinEquityReached || slaveAccount.Equity > slaveAccount.MinEquity)
                    {
                        continue;
                    }

                    slaveAccount.IsMinEquityReached = true;

                    foreach ((long orderId, var mirrorOrder) in slaveAccount.MirrorOrders)
                    {
                        // A copy still on its way is waited for, as in the close path.
                        await WaitForSlaveOrder(mirrorOrder);

                        if (mirrorOrder.SlaveOrder == null)
                        {
                            continue;
                        }

                        // Positions, whatever order type they last heard of, and Market and
                        // MarketRange slave orders are closed in full; every other type is a
                        // pending order and is cancelled.
                        if (mirrorOrder.SlaveOrder.IsPosition || mirrorOrder.SlaveOrder!.Type == ProtoOAOrderType.Market ||
                            mirrorOrder.SlaveOrder!.Type == ProtoOAOrderType.MarketRange)
                        {
                            await ClosePosition(slaveAccount, mirrorOrder.SlaveOrder.Volume, mirrorOrder.SlaveOrder);
                        }
                        else
                        {
                            await CancelOrder(slaveAccount, mirrorOrder.SlaveOrder);
                        }
                    }

                    var stringBuilder = new StringBuilder();

                    stringBuilder.AppendLine("A slave account minimum equity loss has been reached and all" +
                                             " of its open positions/orders has been closed");
                    stringBuilder.AppendLine($"Slave Account ID: {slaveAccount.AccountId}");
                    stringBuilder.AppendLine($"Slave Account #: {slaveAccount.AccountNumber}");
                    stringBuilder.AppendLine($"Slave Account Broker: {slaveAccount.Model!.BrokerName}");
                    stringBuilder.AppendLine("The profile will not execute any trading operation on effected account" +
                                             " unless you restart the profile");

                    OnError?.Invoke(this, stringBuilder.ToString());
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
            finally
            {
                // Re-arming happens here, even after an exception, because AutoReset is false;
                // once the engine stops, the timer is not started again.
                if (IsRunning)
                {
                    (sender as System.Timers.Timer)?.Start();
                }
            }
        }
    }
}
