/*
 * Mirrors trades from a cTrader master account onto MetaTrader 4 slave accounts whose expert
 * advisors connect over TCP to a MetaTraderAccountServer listening on the profile's port. TryStart
 * loads the master account model and token from the repositories, binds symbol models, and
 * subscribes to the Open API execution event stream filtered to the master account. It then starts
 * the server and, when any slave has a minimum equity, a one-second equity check timer. Each
 * execution event is routed by execution type to create, modify, cancel or close commands, sent as
 * comma-separated text to every connected, eligible slave, while _masterAccount.Orders (keyed by
 * position id) is kept in step. A slave EA first announces its account number, is then asked for
 * symbols and then orders, and the orders reply drives syncing of open and closed orders against
 * the master's recorded orders.
 */
using melveVik.CtraderAccountsModule.Extensions;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Extensions;
using melveVik.MirroringModule.Helpers;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.SymbolMappings;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.Utils;
using melveVik.Services.Data.Core;
using CsvHelper;
using CsvHelper.Configuration;
using OpenAPI;
using OpenAPI.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace melveVik.MirroringModule.Engines
{
    /// <summary>
    ///     Represents an engine that handles mirroring from cTrader to MetaTrader
    /// </summary>
    public class CtraderToMt4Engine : IEngine
    {
        #region Members

        /// <summary>
        /// Supplies the live and demo message observables; TrySetMasterAccountClient picks one by
        /// the master account's IsLive flag.
        /// </summary>
        private readonly OpenAPI.IOpenApiService _apiService;
        private readonly ITradingAccountsService _accountsService;
        private readonly CtraderToMt4Profile _profile;
        private readonly IEntityRepository<AccountModel> _accountsRepository;
        private readonly IEntityRepository<ProfileModel> _profilesRepository;
        /// <summary>
        /// Created once in the constructor with the profile's port and reused across every start
        /// and stop, so a restart reopens the same server object.
        /// </summary>
        private readonly MetaTraderAccountServer _server;
        /// <summary>
        /// Filled once from the profile in the constructor and never refreshed, so every loop in
        /// the engine sees the slave list as it was at construction.
        /// </summary>
        private readonly ConcurrentBag<CtraderToMt4SlaveAccount> _slaveAccounts;
        /// <summary>
        /// Maps a slave account number to the TcpClient that completed the "connected" handshake
        /// for it. A slave with no entry here receives no commands, and disconnect handling removes
        /// entries.
        /// </summary>
        private readonly ConcurrentDictionary<long, TcpClient> _slaveAccountClients = new ConcurrentDictionary<long, TcpClient>();
        /// <summary>
        /// Null until SetMasterAccount runs; the execution stream subscription checks it before
        /// handling any event.
        /// </summary>
        private CtraderMasterAccount _masterAccount;
        // ReSharper disable once InconsistentNaming
        private IDisposable _clientExecutionEventDisposable;
        /// <summary>
        /// Set only while TryRestart runs, so a second restart request made meanwhile returns false
        /// at once.
        /// </summary>
        private bool _isRestarting;
        /// <summary>
        /// Created only when some slave has a positive MinEquity, so it can still be null when
        /// TryStop disposes it.
        /// </summary>
        private Timer _minEquityCheckerTimer;

        #endregion

        #region Construction

        /// <summary>
        ///     Initializes a new intance of <see cref="CtraderToMt4Engine"/>
        /// </summary>
        /// <param name="profile">The profile that this engine should handle</param>
        /// <param name="accountsRepository">Accounts repository service instance</param>
        /// <param name="profilesRepository">Profiles repository service instance</param>
        /// <param name="apiService">Open Api service instance</param>
        /// <param name="accountsService">Trading accounts service instance</param>
        public CtraderToMt4Engine(CtraderToMt4Profile profile, 
            IEntityRepository<AccountModel> accountsRepository, IEntityRepository<ProfileModel> profilesRepository, 
            OpenAPI.IOpenApiService apiService, ITradingAccountsService accountsService)
        {
            _profile = profile;
            _accountsRepository = accountsRepository;
            _profilesRepository = profilesRepository;
            _apiService = apiService;
            _accountsService = accountsService;
            // The bag is a snapshot of the profile's slave accounts; slaves added to the profile
            // later are not seen by this engine instance.
            _slaveAccounts = new ConcurrentBag<CtraderToMt4SlaveAccount>(_profile.RelationalSlaveAccounts);

            // Clears balance, equity and the min equity flag. It runs only here, not in TryStart,
            // so a TryRestart keeps any IsMinEquityReached flag already set.
            ResetSlaveAccounts();

            _server = new MetaTraderAccountServer(_profile.Port);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Routes one master execution event to the slave command builders by execution type. Each
        /// builder filters slaves on its own, and the master order record is updated within those
        /// builders.
        /// </summary>
        private async Task MasterAccountExecutionStream_Handler(ProtoOAExecutionEvent executionEvent)
        {
            // Failed events, events with no order, rejected orders and StopLimit orders are
            // dropped; only the error code case is reported through OnError.
            if (executionEvent.HasErrorCode || executionEvent.Order == null || 
                executionEvent.Order.OrderStatus == ProtoOAOrderStatus.OrderStatusRejected || executionEvent.Order.OrderType == ProtoOAOrderType.StopLimit)
            {
                if (executionEvent.HasErrorCode) OnError?.Invoke(this, executionEvent.ErrorCode);
                return;
            }

            // Make sure that this symbol is selected for mirroring
            var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.SymbolId == executionEvent.Order.TradeData.SymbolId && iSymbol.Model != null);
            // Symbols missing from the profile, lacking a master symbol model, or not selected for
            // mirroring produce no slave activity at all.
            if (copySymbol == null || !copySymbol.IsSelected) return;

            switch (executionEvent.ExecutionType)
            {
                // A cancelled pending order closes the matching slave order, while a cancelled
                // stop loss/take profit order is sent as a modify built from the event's current
                // levels.
                case ProtoOAExecutionType.OrderCancelled:
                    if (executionEvent.Order.IsPending()) 
                        await CancelOrderOnSlaveAccounts(executionEvent);
                    else if (executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                        await ModifyOrderOnSlaveAccounts(executionEvent, copySymbol);
                    break;

                // Both full and partial fills come here; the order's ClosingOrder flag decides
                // between closing and opening on the slaves.
                case ProtoOAExecutionType.OrderFilled:
                case ProtoOAExecutionType.OrderPartialFill:
                    // A fill of a closing order only closes. A non-closing fill whose deal also
                    // closed volume first closes that part, then opens the remainder in
                    // ExecuteOrderOnSlaveAccounts, which subtracts the closed volume.
                    if (executionEvent.Order.ClosingOrder) 
                        await CloseOrderOnSlaveAccounts(executionEvent, copySymbol);
                    else
                    {
                        if (executionEvent.Deal != null && executionEvent.Deal.ClosePositionDetail != null 
                            && executionEvent.Deal.ClosePositionDetail.HasClosedVolume)
                            await CloseOrderOnSlaveAccounts(executionEvent, copySymbol);
                        // The open runs after the close, so the slave first shrinks the old
                        // position before receiving the new one.
                        await ExecuteOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    break;

                // Market orders are not mirrored on acceptance, only when filled; accepted pending
                // orders are created on slaves right away and accepted stop loss/take profit
                // orders become modifies.
                case ProtoOAExecutionType.OrderAccepted:
                    if (executionEvent.Order.IsPending()) 
                        await ExecuteOrderOnSlaveAccounts(executionEvent, copySymbol);
                    else if (executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                        await ModifyOrderOnSlaveAccounts(executionEvent, copySymbol);
                    break;

                // Replacements, such as moved price levels or changed pending prices, are always
                // forwarded as modify commands.
                case ProtoOAExecutionType.OrderReplaced:
                    await ModifyOrderOnSlaveAccounts(executionEvent, copySymbol);
                    break;
            }
        }

        /// <summary>
        /// Being async void, this returns to the server at its first await and its exceptions are
        /// not caught here. It handles the handshake of unknown clients and the symbols and orders
        /// replies of known ones.
        /// </summary>
        private async void Server_OnMessageReceivedEvent(MetaTraderAccountServer server, TcpClient client, string message)
        {
            // Events from another server instance and empty messages are ignored.
            if (server != _server || string.IsNullOrEmpty(message)) return;

            // Messages are comma-separated; a second field equal to "error", compared
            // case-insensitively, marks an error report from the EA.
            var messageSplit = message.Split(',');
            if (messageSplit.Length > 1 && messageSplit[1].Equals("error", StringComparison.OrdinalIgnoreCase))
            {
                OnError?.Invoke(this, $"Received an error message from MetaTrader 4 Slave EA:\n {message}");
                return;
            }

            // Reverse lookup of the account number for this client. The cast to a nullable pair
            // makes FirstOrDefault return null rather than a default pair when the client is not
            // registered.
            var accountClient = _slaveAccountClients.Select(iAccountClient => (KeyValuePair<long, TcpClient>?)iAccountClient).FirstOrDefault(iAccountClient => iAccountClient.Value.Value == client);
            // The handshake is accepted only from an unregistered client sending exactly three
            // fields, the first being "connected" and the second the slave account number.
            if (!accountClient.HasValue && messageSplit[0].Equals("connected", StringComparison.OrdinalIgnoreCase) && messageSplit.Length == 3)
            {
                // Client account number id is requested for the first time after connection
                var accountNumber = long.Parse(messageSplit[1], CultureInfo.InvariantCulture);
                // Account numbers not among the profile's slaves are dropped without any error.
                var slaveAccount = _slaveAccounts.FirstOrDefault(iSlaveAccount => iSlaveAccount.AccountNumber == accountNumber);
                if (slaveAccount == null) return;

                // Drops any earlier client for this account so that a reconnecting EA replaces the
                // old connection.
                if (_slaveAccountClients.ContainsKey(accountNumber))
                    _slaveAccountClients.Remove(accountNumber, out var oldClient);

                // The account is registered before any reply is sent, so the symbols reply that
                // follows is matched to it.
                _slaveAccountClients.AddOrUpdate(accountNumber, client, (number, oldClient) => client);
                // The profile name goes out first. Symbols are requested 500 ms later only when
                // the account has not hit its minimum equity, which stops such an account from
                // ever reaching the orders stage.
                await server.SendMessage(client, $"0,profile,{Profile.Name}");
                if (!slaveAccount.IsMinEquityReached)
                {
                    // Gives melveVik and MT4 EA some times before every request (So they can be synced properly)
                    await Task.Delay(500);
                    await server.SendMessage(client, $"0,symbols");
                }
            }
            else if (accountClient.HasValue)
            {
                // Client account number is defined, so it can handle orders
                var slaveAccount = _slaveAccounts.FirstOrDefault(iAccount => iAccount.AccountNumber == accountClient.Value.Key);
                // A client can stay registered after its account is missing from the bag; that
                // case is only reported.
                if (slaveAccount == null) OnError?.Invoke(this, $"Received a message for a slave account ({accountClient.Value.Key}) that is not in profile slave accounts, messsage: \n{message}");
                else
                {
                    // Once an account hits its minimum equity, every further reply from it is
                    // ignored.
                    if (slaveAccount.IsMinEquityReached) return;

                    // Replies begin with a "symbols" or "orders" header line followed by CSV.
                    // Orders are requested only after at least one tradable symbol arrived,
                    // because order syncing needs the slave symbols.
                    if (message.StartsWith("symbols\r\n", StringComparison.OrdinalIgnoreCase))
                    {
                        OnSymbolsReceived(message, slaveAccount);
                        if (slaveAccount.Symbols?.Length > 0)
                            await server.SendMessage(client, $"0,orders");
                    }
                    else if (message.StartsWith("orders\r\n", StringComparison.OrdinalIgnoreCase))
                        await OnOrdersReceived(message, slaveAccount);
                }
            }
            else
                OnError?.Invoke(this, $"Received an invalid message from MetaTrader 4 Slave EA:\n {message}");
        }

        /// <summary>
        /// Removes every registered client that is either this one or no longer connected, so
        /// several stale entries can be cleared in one call, and reports one error per removed
        /// account.
        /// </summary>
        private void Server_OnClientDisconnectedEvent(MetaTraderAccountServer server, TcpClient client)
        {
            if (server != _server) return;
            foreach (var slaveAccount in _slaveAccounts)
            {
                if (_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var accountClient))
                {
                    if (accountClient == client || !accountClient.Connected)
                    {
                        _slaveAccountClients.TryRemove(slaveAccount.AccountNumber, out var removedClient);
                        var message = new StringBuilder();
                        message.AppendLine($"A slave account client has been disconnected.");
                        message.AppendLine($"Due to slave account disconnection melveVik will not be able to copy orders on it.");
                        message.AppendLine($"Slave Account #: {slaveAccount.AccountNumber}");
                        message.AppendLine($"Slave Account Broker: {slaveAccount.Broker}");
                        message.AppendLine($"For reconnecting the slave account please restart its MetaTrader slave EA or if it didn't worked restart the mirroring profile on melveVik");
                        OnError?.Invoke(this, message.ToString());
                    }
                }
            }
        }
        #endregion

        #region Trading Methods (on Slave Accounts)

        /// <summary>
        /// Opens a new order or position on each eligible slave, sized for that slave, with prices
        /// mirrored or reversed according to its settings.
        /// </summary>
        private async Task ExecuteOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToMt4Symbol copySymbol)
        {
            // Updating master orders
            AddOrUpdateMasterOrder(executionEvent, copySymbol);

            // A slave is eligible only when its equity limit is not hit, it accepts new trades,
            // its Orders were received (non-null only after an orders reply) and it has a
            // connected client.
            foreach (var slaveAccount in _slaveAccounts)
            {
                // Make sure that this slave account is running and has symbols
                if (!slaveAccount.IsMinEquityReached && !slaveAccount.IgnoreNewTrades && slaveAccount.Orders != null
                    && _slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client))
                {
                    // Make sure that the slave account is in the allowed trade types list
                    if (slaveAccount.IsOrderTypeValid(executionEvent.Order) || executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                    {
                        // Make sure that the slave account is in the allowed trade sides list
                        if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Order.TradeData.TradeSide)) continue;

                        // Skip pending orders that have been filled
                        if (executionEvent.Order.OrderType.IsPending() && executionEvent.Order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled
                            && slaveAccount.IsOrderTypeValid(executionEvent.Order.OrderType)) continue;

                        // Getting symbol name
                        var slaveSymbolName = slaveAccount.GetSymbol(copySymbol.Name);
                        // Master symbols with no mapped slave symbol name are skipped for that
                        // slave only.
                        if (string.IsNullOrEmpty(slaveSymbolName)) continue;

                        // Getting slave symbol
                        var slaveSymbol = GetSymbol(slaveAccount, slaveSymbolName);
                        // GetSymbol already reports through OnError why the symbol is missing.
                        if (slaveSymbol == null) continue;

                        // Getting the order volume
                        long orderVolume = executionEvent.Order.GetVolume();

                        // Make sure that this is not a partial close
                        if (executionEvent.Deal != null && executionEvent.Deal.ClosePositionDetail != null
                            && executionEvent.Deal.ClosePositionDetail.HasClosedVolume)
                            orderVolume -= executionEvent.Deal.ClosePositionDetail.ClosedVolume;

                        // Calculating the order volume based on the slave account deposit
                        var volume = await slaveAccount.GetVolumeInLots(orderVolume, _masterAccount, copySymbol.Model, slaveSymbol, _accountsService, _server, client);
                        // orderVolume is the order volume minus any volume the deal closed; for
                        // example, an order volume of 300000 with 100000 closed leaves 200000, in
                        // the units GetVolume returns, which GetVolumeInLots converts to lots for
                        // this slave. A null result skips the slave.
                        if (volume == null) continue;

                        // Getting order type
                        string orderType = executionEvent.Order.GetTypeString(slaveAccount.ReverseTrading);
                        if (string.IsNullOrEmpty(orderType)) return;

                        // Getting order trade side
                        var orderTradeSide = executionEvent.Order.GetTradeSide(slaveAccount.ReverseTrading);
                        // The side text is the enum name lowercased with the invariant culture.
                        var orderTradeSideString = orderTradeSide.ToString().ToLower(CultureInfo.InvariantCulture);

                        // Getting stop and target prices
                        var stopLossPrice = executionEvent.GetStopLossInPrice(copySymbol.Model, slaveAccount.ReverseTrading);
                        // Both levels are taken from the event and mirrored around the entry when
                        // the slave uses ReverseTrading.
                        var takeProfitPrice = executionEvent.GetTakeProfitInPrice(copySymbol.Model, slaveAccount.ReverseTrading);

                        // Make sure to handle symbol mapping
                        ISymbolMapping symbolMapping = null;
                        // Only a manual symbol mapping can suppress stop loss or take profit; with
                        // automatic mapping or no mapping both are passed through.
                        if (slaveAccount.SymbolMappingType == SymbolMappingType.Manual)
                            symbolMapping = slaveAccount.GetSymbolMapping(copySymbol.Name);

                        // A null level stays null here and is written as 0 by GetValueOrDefault in
                        // the command.
                        var mappedStopLossPrice = symbolMapping != null ? (symbolMapping.CopyStopLoss ? stopLossPrice : null) : stopLossPrice;
                        var mappedTakeProfitPrice = symbolMapping != null ? (symbolMapping.CopyTakeProfit ? takeProfitPrice : null) : takeProfitPrice;

                        // Getting maximum deviation in points
                        var maxDeviation = slaveAccount.GetSlippage(copySymbol.Name);

                        //  Sending the order open command to the slave EA
                        string command = $"{slaveAccount.AccountNumber},create,{slaveSymbol.Name},{orderType},{orderTradeSideString},{volume},{maxDeviation},{mappedStopLossPrice.GetValueOrDefault()},{mappedTakeProfitPrice.GetValueOrDefault()},{executionEvent.Order.GetIntId()},{executionEvent.Order.PositionId}";
                        // The command layout is
                        // account,create,symbol,type,side,lots,deviation,sl,tp,intId,positionId.
                        // Pending orders append the entry price and, when present, the expiry in
                        // local time as yyyy.MM.dd HH:mm.
                        if (executionEvent.Order.IsPending())
                        {
                            command += $",{executionEvent.Order.GetPrice()}";
                            if (executionEvent.Order.HasExpirationTimestamp)
                            {
                                var expiryTime = executionEvent.Order.GetExpiryTime();
                                if (expiryTime != null)
                                    command += $",{expiryTime.Value.ToLocalTime():yyyy.MM.dd HH:mm}"; 
                            }
                        }

                        // SendMessage silently does nothing when the engine is stopped or the
                        // client is disconnected.
                        await SendMessage(client, command, slaveAccount);
                    }
                }
            }
        }

        /// <summary>
        /// Sends a modify to each eligible slave. Unlike opening, IgnoreNewTrades does not block
        /// it. The master record is refreshed after the loop for every execution type except
        /// cancellation.
        /// </summary>
        private async Task ModifyOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToMt4Symbol copySymbol)
        {
            foreach (var slaveAccount in _slaveAccounts)
            {
                // Same readiness checks as opening, minus IgnoreNewTrades, so slaves that take no
                // new trades still follow level changes.
                if (!slaveAccount.IsMinEquityReached && slaveAccount.Orders != null
                    && _slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client))
                {
                    if (slaveAccount.IsOrderTypeValid(executionEvent.Order) || executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                    {
                        // Make sure that the slave account is in the allowed trade sides list
                        switch (executionEvent.Order.OrderType)
                        {
                            // Stop loss/take profit orders are checked against the position's
                            // side, pending orders against their own side, and any other order
                            // type gets no side check.
                            case ProtoOAOrderType.StopLossTakeProfit:
                                // Checking position trade side
                                if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Position.TradeData.TradeSide)) continue;
                                break;

                            case ProtoOAOrderType.Limit:
                            case ProtoOAOrderType.Stop:
                            case ProtoOAOrderType.StopLimit:
                                // Checking order trade side
                                if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Order.TradeData.TradeSide)) continue;
                                break;
                        }

                        (bool copyStop, bool copyTarget) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

                        // Getting modify order message
                        var modifyOrderMessage = GetModifyOrderMessage(executionEvent, copyStop, copyTarget, slaveAccount.ReverseTrading, copySymbol);

                        // Getting the final command message
                        var finalCommandMessage = $"{slaveAccount.AccountNumber},{modifyOrderMessage}";

                        // Each slave gets its own message because copy settings and reversal
                        // differ per account.
                        await SendMessage(client, finalCommandMessage, slaveAccount);
                    }
                }
            }

            // Updating master orders
            if (executionEvent.ExecutionType != ProtoOAExecutionType.OrderCancelled)
                AddOrUpdateMasterOrder(executionEvent, copySymbol);
        }

        /// <summary>
        /// Cancels a pending order on the slaves with a close command that carries no volume or
        /// symbol, then removes the master record for that position id.
        /// </summary>
        private async Task CancelOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent)
        {
            // The shared part is built once; each slave gets it prefixed with its account number.
            string message = $"close,{executionEvent.Order.GetIntId()},{executionEvent.Order.PositionId}";

            foreach (var slaveAccount in _slaveAccounts)
            {
                if (!slaveAccount.IsMinEquityReached && slaveAccount.Orders != null
                    && _slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client))
                {
                    if (slaveAccount.IsOrderTypeValid(executionEvent.Order) || executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                    {
                        // Make sure that the slave account is in the allowed trade sides list
                        if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Order.TradeData.TradeSide)) continue;

                        // The account number leads every command line sent to a slave.
                        string finalCommandMessage = $"{slaveAccount.AccountNumber},{message}";
                        await SendMessage(client, finalCommandMessage, slaveAccount);
                    }
                }
            }

            // Updating master orders
            if (_masterAccount.Orders.ContainsKey(executionEvent.Order.PositionId))
                _masterAccount.Orders.TryRemove(executionEvent.Order.PositionId, out var removedOrder);
        }

        /// <summary>
        /// Closes all or part of the matching slave order. The master record is removed when the
        /// fill volume equals the recorded volume, and otherwise refreshed from the event.
        /// </summary>
        private async Task CloseOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToMt4Symbol copySymbol)
        {
            foreach (var slaveAccount in _slaveAccounts)
            {
                if (!slaveAccount.IsMinEquityReached && slaveAccount.Orders != null
                    && _slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client))
                {
                    if (slaveAccount.IsOrderTypeValid(executionEvent.Order) || executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                    {
                        // Make sure that the slave account is in the allowed trade sides list             
                        if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Position.TradeData.TradeSide)) continue;

                        // The mapped name is needed only to resolve the slave symbol for volume
                        // normalizing; the command itself carries the Mt4Symbol name.
                        string slaveOrderSymbol = slaveAccount.GetSymbol(copySymbol.Name);
                        if (string.IsNullOrEmpty(slaveOrderSymbol)) continue;

                        // Getting the slave account symbol
                        var slaveSymbol = GetSymbol(slaveAccount, slaveOrderSymbol);
                        if (slaveSymbol == null) continue;

                        // Getting order volume based on slave account balance
                        int orderIntId = executionEvent.Order.GetIntId();

                        // Asks the slave EA for the current lots of this order. Null means the
                        // slave could not report them, and the master executed volume is then
                        // sized for the slave instead.
                        var orderVolumeInLots = await slaveAccount.GetOrderVolumeInLots(executionEvent.Order.PositionId, orderIntId, _server, client);
                        decimal? volumeInLots;
                        // The whole slave volume is closed when the position volume reached 0, or
                        // when the order executed twice the position volume and the deal closed
                        // exactly the position volume; for example, position 100000, executed
                        // 200000, closed 100000 means close all.
                        if (orderVolumeInLots != null)
                        {
                            // Make sure to close all the volume
                            if (executionEvent.Position.TradeData.Volume == 0 || ((executionEvent.Position.TradeData.Volume * 2) == executionEvent.Order.ExecutedVolume 
                                && executionEvent.Deal != null && executionEvent.Deal.ClosePositionDetail != null && executionEvent.Deal.ClosePositionDetail.ClosedVolume == executionEvent.Position.TradeData.Volume))
                                volumeInLots = orderVolumeInLots;
                            else
                            {
                                // Otherwise the slave volume is scaled; if GetClosedVolumePercent
                                // returns 0.25, a slave order of 2 lots gives 0.5 lots.
                                var closedVolumePercent = executionEvent.GetClosedVolumePercent();
                                volumeInLots = orderVolumeInLots.Value * closedVolumePercent;
                            }
                        }
                        else
                        {
                            // Getting volume in lots based on slave account balance
                            volumeInLots = await slaveAccount.GetVolumeInLots(executionEvent.Order.ExecutedVolume, _masterAccount, copySymbol.Model, slaveSymbol, _accountsService, _server, client);
                        }
                        if (volumeInLots == null) continue;

                        // Rounds the lots to the slave symbol's volume rules before they are sent.
                        volumeInLots = slaveSymbol.NormalizeVolume(volumeInLots.Value);

                        // Getting the close command message
                        string message = $"{slaveAccount.AccountNumber},close,{orderIntId},{executionEvent.Order.PositionId},{volumeInLots},{slaveSymbol.Name},{slaveAccount.GetSlippage(copySymbol.Name)}";
                        await SendMessage(client, message, slaveAccount);
                    }
                }
            }

            // The volume compared is the closing order's own volume against the recorded master
            // volume, and a position not on record is left absent.
            if (_masterAccount.Orders.TryGetValue(executionEvent.Order.PositionId, out var registeredOrder))
            {
                if (executionEvent.Order.GetVolume() == registeredOrder.Volume) RemoveMasterOrder(executionEvent.Order.PositionId);
                else AddOrUpdateMasterOrder(executionEvent, copySymbol);
            }
        }

        /// <summary>
        /// Parses the CSV orders reply, runs the optional open and closed syncs against it, and
        /// only then replaces slaveAccount.Orders, so both syncs work from the received array.
        /// </summary>
        private async Task OnOrdersReceived(string orders, CtraderToMt4SlaveAccount slaveAccount)
        {
            // Removes the header line so that only CSV remains for CsvHelper.
            orders = orders.Replace("orders\r\n", string.Empty, StringComparison.OrdinalIgnoreCase);

            MetaTraderOrderModel[] receivedOrders;
            try
            {
                using (var reader = new StringReader(orders))
                using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture, false))
                {
                    receivedOrders = csv.GetRecords<MetaTraderOrderModel>().ToArray();
                }
            }
            catch(Exception e) when (e is IOException || e is ArgumentNullException || e is CsvHelperException)
            {
                OnException?.Invoke(this, e);
                return;
            }

            // Sync open orders
            if (slaveAccount.SyncOpenOrders)
                await SyncOpenOrders(slaveAccount, receivedOrders);

            // Sync closed orders
            if (slaveAccount.SyncClosedOrders)
                await SyncClosedOrders(slaveAccount, receivedOrders);

            // Keyed by ticket; if two rows share a ticket, TryAdd keeps the first. Assigning a
            // non-null dictionary is what marks the slave ready for live commands.
            var currentOrders = new ConcurrentDictionary<long, MetaTraderOrderModel>();
            foreach (var order in receivedOrders)
                currentOrders.TryAdd(order.Ticket, order);
            slaveAccount.Orders = currentOrders;
        }

        /// <summary>
        /// Replaces the slave's symbol list with the tradable symbols from the CSV reply.
        /// </summary>
        private void OnSymbolsReceived(string symbols, CtraderToMt4SlaveAccount slaveAccount)
        {
            symbols = symbols.Replace("symbols\r\n", string.Empty, StringComparison.OrdinalIgnoreCase);
            // Null callbacks stop CsvHelper from throwing on unexpected headers or missing fields,
            // so partial rows still load with default values.
            var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HeaderValidated = null,
                MissingFieldFound = null
            };

            try
            {
                using (var reader = new StringReader(symbols))
                using (var csv = new CsvReader(reader, csvConfiguration))
                {
                    // Symbols with TradeAllowed false are dropped, so they can never be matched by
                    // GetSymbol.
                    slaveAccount.Symbols = csv.GetRecords<Mt4ToCtraderSymbol>().Where(symbol => symbol.TradeAllowed).ToArray();
                }
            }
            catch (Exception e) when (e is IOException || e is ArgumentNullException || e is CsvHelperException)
            {
                OnException?.Invoke(this, e);
                return;
            }
            // An empty list is reported, and the caller then never requests orders, leaving the
            // slave inactive.
            if (slaveAccount.Symbols.Length == 0)
                OnError?.Invoke(this, $"No symbol returned for slave account {slaveAccount.AccountNumber}");
        }
        #endregion

        #region MetaTrader Slave Accounts Sync Methods

        /// <summary>
        /// Brings one slave in line with every recorded master order: levels are modified, excess
        /// volume is closed, missing volume is added, and absent orders are created. For example,
        /// if the master order sizes to 1.5 lots, a slave order of 2.0 lots gets 0.5 closed, while
        /// one of 1.0 gets a new 0.5 lot order.
        /// </summary>
        private async Task SyncOpenOrders(CtraderToMt4SlaveAccount slaveAccount, MetaTraderOrderModel[] orders)
        {
            foreach (var (orderId, order) in _masterAccount.Orders)
            {
                // The client lookup repeats for each master order; if the slave is not connected,
                // nothing is sent for any of them.
                if (!slaveAccount.IsOrderTradeSideValid(order.TradeSide) || !_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client)) continue;

                // Make sure that this symbol is selected for mirroring
                var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.SymbolId == order.TradeData.SymbolId && iSymbol.Model != null);
                if (copySymbol == null || !copySymbol.IsSelected) continue;

                // Getting symbol
                var orderSymbol = slaveAccount.GetSymbol(copySymbol.Name);
                if (string.IsNullOrEmpty(orderSymbol)) continue;

                var slaveSymbol = GetSymbol(slaveAccount, orderSymbol);
                if (slaveSymbol == null) continue;

                // Getting volume
                var volume = await slaveAccount.GetVolumeInLots(order.Volume, _masterAccount, copySymbol.Model, slaveSymbol, _accountsService, _server, client);
                if (volume == null) continue;

                // A slave order matches when its comment equals the master position id or its
                // magic number equals the order's int id.
                var slaveOrder = orders.FirstOrDefault(iOrder => iOrder.Comment.Equals(orderId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) || iOrder.MagicNumber == order.GetIntId());

                // Getting price levels
                var stopLossInPrice = order.GetStopLossInPrice(copySymbol.Model, slaveAccount.ReverseTrading);
                var takeProfitInPrice = order.GetTakeProfitInPrice(copySymbol.Model, slaveAccount.ReverseTrading);

                // Make sure that the stop and target level has been updated
                if (slaveOrder != null && slaveOrder.Volume == volume && slaveOrder.StopLoss == stopLossInPrice && slaveOrder.TakeProfit == takeProfitInPrice && slaveOrder.ExpiryTime == order.ExpiryTime)
                    continue;

                // Level or expiry differences trigger a modify first; volume is handled next in
                // the same pass.
                if (slaveOrder != null)
                {
                    if (slaveOrder.StopLoss != stopLossInPrice || slaveOrder.TakeProfit != takeProfitInPrice || slaveOrder.ExpiryTime != order.ExpiryTime)
                        await ModifyOrder(slaveAccount, order, copySymbol);

                    // Make sure that the volume has been updated
                    if (volume == slaveOrder.Volume) continue;

                    // The slave holds more than the master size, so only the difference is closed,
                    // normalized to the slave symbol.
                    if (volume < slaveOrder.Volume)
                    {
                        // Getting volume difference
                        volume = slaveSymbol.NormalizeVolume(slaveOrder.Volume - volume.Value);

                        // Closing the difference (Partial Close)
                        await CloseOrder(slaveAccount, order.GetIntId(), order.PositionId, volume.Value, copySymbol);
                        continue;
                    }

                    // Getting volume difference
                    volume = slaveSymbol.NormalizeVolume(volume.Value - slaveOrder.Volume);
                }

                // Top-ups and new creations both stop here for slaves ignoring new trades, after
                // any modify or partial close above was already sent.
                if (slaveAccount.IgnoreNewTrades) continue;

                // Make sure that the slave account is in the allowed trade types list
                if (!slaveAccount.IsOrderTypeValid(order.Type) && order.Type != ProtoOAOrderType.StopLossTakeProfit) continue;

                // An empty type string means the order cannot be expressed for the slave, and it
                // is skipped.
                string orderType = order.GetTypeString(slaveAccount.ReverseTrading);
                if (string.IsNullOrEmpty(orderType)) continue;

                // Getting trade side
                var tradeSide = order.GetTradeSide(slaveAccount.ReverseTrading);
                var orderTradeSide = tradeSide.ToString().ToLower(CultureInfo.InvariantCulture);

                // Make sure to handle symbol mapping
                ISymbolMapping symbolMapping = null;
                if (slaveAccount.SymbolMappingType == SymbolMappingType.Manual)
                    symbolMapping = slaveAccount.GetSymbolMapping(copySymbol.Name);

                var mappedStopLossPrice = symbolMapping != null ? (symbolMapping.CopyStopLoss ? stopLossInPrice : null) : stopLossInPrice;
                var mappedTakeProfitPrice = symbolMapping != null ? (symbolMapping.CopyTakeProfit ? takeProfitInPrice : null) : takeProfitInPrice;

                // Getting maximum deviation in points
                var maxDeviation = slaveAccount.GetSlippage(copySymbol.Name);

                // Same layout as the live create command; non-position orders add their price and
                // optional local-time expiry.
                string command = $"{slaveAccount.AccountNumber},create,{slaveSymbol.Name},{orderType},{orderTradeSide},{volume},{maxDeviation},{mappedStopLossPrice.GetValueOrDefault()},{mappedTakeProfitPrice.GetValueOrDefault()},{order.GetIntId()},{order.PositionId}";
                if (!order.IsPosition)
                {
                    command += $",{order.Price}";
                    if (order.ExpiryTime != null)
                        command += $",{order.ExpiryTime.Value.ToLocalTime():yyyy.MM.dd HH:mm}"; 
                }

                await SendMessage(client, command, slaveAccount);
            }
        }

        /// <summary>
        /// Sends a modify rebuilt from a stored master order, used when syncing finds different
        /// levels or expiry.
        /// </summary>
        private async Task ModifyOrder(CtraderToMt4SlaveAccount slaveAccount, CtraderOrderModel masterOrder, CtraderToMt4Symbol copySymbol)
        {
            if (!_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client)) 
                return;

            (bool copyStop, bool copyTarget) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

            // Getting modify order message
            var modifyOrderMessage = GetModifyOrderMessage(masterOrder, copyStop, copyTarget, slaveAccount.ReverseTrading, copySymbol);

            // Getting the final command message
            var finalCommandMessage = $"{slaveAccount.AccountNumber},{modifyOrderMessage}";

            await SendMessage(client, finalCommandMessage, slaveAccount);
        }

        /// <summary>
        /// Closes, at its full volume, every slave order whose comment is a plain digit string
        /// (NumberStyles.None allows no sign or spaces) and that matches no master order by key or
        /// int id.
        /// </summary>
        private async Task SyncClosedOrders(CtraderToMt4SlaveAccount slaveAccount, MetaTraderOrderModel[] receivedOrders)
        {
            foreach (var order in receivedOrders)
            {
                if (!long.TryParse(order.Comment, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) continue;
                if (_masterAccount.Orders.Any(iOrder => iOrder.Key == id || iOrder.Value.GetIntId() == order.MagicNumber)) continue;

                // The false argument maps a slave symbol name back to the master name, which is
                // needed to find the profile symbol.
                var masterSymbolName = slaveAccount.GetSymbol(order.Symbol, false);
                if (string.IsNullOrEmpty(masterSymbolName)) continue;

                var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.Name.Equals(masterSymbolName, StringComparison.OrdinalIgnoreCase));
                if (copySymbol == null) continue;
                await CloseOrder(slaveAccount, order.MagicNumber, id, order.Volume, copySymbol);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Sends a close with a given volume; the symbol field is the mapped slave name rather than
        /// a resolved Mt4Symbol name.
        /// </summary>
        private async Task CloseOrder(CtraderToMt4SlaveAccount slaveAccount, long intId, long positionId, decimal volume, CtraderToMt4Symbol copySymbol)
        {
            if (!_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client)) return;

            string orderSymbol = slaveAccount.GetSymbol(copySymbol.Name);
            if (string.IsNullOrEmpty(orderSymbol)) return;

            string message = $"{slaveAccount.AccountNumber},close,{intId},{positionId},{volume},{orderSymbol},{slaveAccount.GetSlippage(copySymbol.Name)}";
            await SendMessage(client, message, slaveAccount);
        }
        
        /// <summary>
        ///     Retrieves a MetaTrader symbol that represents the supplied one
        /// </summary>
        /// <param name="slaveAccount">The slave account on which we want to search for the symbol</param>
        /// <param name="symbolName">The name of the symbol on the Master account</param>
        /// <returns>The symbol that represents the symbol on the Slave Account</returns>
        private Mt4Symbol GetSymbol(CtraderToMt4SlaveAccount slaveAccount, string symbolName)
        {
            // Symbols are null until the first symbols reply has been parsed.
            if (slaveAccount.Symbols == null)
            {
                OnError?.Invoke(this, $"The slave account {slaveAccount.AccountNumber} symbols aren't received");
                return null;
            }

            var symbol = slaveAccount.GetMetaTraderSymbol<Mt4Symbol>(symbolName);
            if (symbol == null)
                OnError?.Invoke(this, $"Couldn't find the slave account {slaveAccount.AccountNumber} symbol {symbolName}");
            return symbol;
        }

        /// <summary>
        /// Builds the stored master record from the order when pending and from the position
        /// otherwise, using the symbol model.
        /// </summary>
        private void AddOrUpdateMasterOrder(ProtoOAExecutionEvent executionEvent, CtraderToMt4Symbol copySymbol)
        {
            var copyOrder = executionEvent.Order.IsPending() ? new CtraderOrderModel(executionEvent.Order) : new CtraderOrderModel(executionEvent.Position, copySymbol.Model);

            // Perform a check to remove this position if it already exists to add it again (to keep its ExpiryTimestamp if any)
            RemoveMasterOrder(copyOrder.PositionId);
            // RemoveMasterOrder runs first, so this add always replaces any earlier record for the
            // position id.
            _masterAccount.Orders.TryAdd(copyOrder.PositionId, copyOrder);
        }

        private void RemoveMasterOrder(long id)
        {
            // Missing ids are ignored.
            if (_masterAccount.Orders.ContainsKey(id))
                _masterAccount.Orders.TryRemove(id, out var removedOrder);
        }

        /// <summary>
        /// Zeroing balance and equity lets a new engine start with every slave eligible.
        /// </summary>
        private void ResetSlaveAccounts()
        {
            foreach (var slaveAccount in _slaveAccounts)
            {
                slaveAccount.Balance = 0;
                slaveAccount.Equity = 0;
                slaveAccount.IsMinEquityReached = false;
            }
        }

        #endregion

        #region Master Account Methods

        // Sets master account and its token in database
        private async Task<bool> SetMasterAccount()
        {
            // The master account object comes from the profile, so the model and token set below
            // are written onto that shared object.
            _masterAccount = _profile.RelationalMasterAccount;

            // Getting the account model from the database
            _masterAccount.Model = await _accountsRepository.GetAll().ContinueWith(task => task.Result.FirstOrDefault(account => account.Id == _masterAccount.AccountId), TaskContinuationOptions.OnlyOnRanToCompletion);
            // The continuation runs only when GetAll succeeds; otherwise the await throws a
            // TaskCanceledException rather than returning false.
            if (_masterAccount.Model == null)
            {
                OnError?.Invoke(this, $"Couldn't get the {_masterAccount.AccountNumber} master account model from database");
                return false;
            }

            // Getting the token from the database
            _masterAccount.Token = await _profilesRepository.GetAll().ContinueWith(task => task.Result.FirstOrDefault(profile => profile.UserId == _masterAccount.Model.UserId)?.Token, TaskContinuationOptions.OnlyOnRanToCompletion);
            // The token comes from the first profile record whose UserId matches the master
            // account model's user.
            if (_masterAccount.Token == null)
            {
                OnError?.Invoke(this, $"Couldn't get the {_masterAccount.AccountNumber} master account token from database");
                return false;
            }

            // Completing database relational properties
            _masterAccount.Model.ProfileModel.Token = _masterAccount.Token;

            // Clearing master orders
            _masterAccount.Orders.Clear();

            // Its returned value is not used.
            await _accountsService.GetAccountModelById(_masterAccount.Model.Id);

            return true;
        }

        /// <summary>
        /// Symbols whose id is missing from the master model get a null Model, which makes the
        /// execution handler and SyncOpenOrders ignore them.
        /// </summary>
        private void SetSymbolModels()
        {
            foreach (var copySymbol in _profile.RelationalSymbols)
                copySymbol.Model = _masterAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == copySymbol.SymbolId);
        }

        /// <summary>
        /// Subscribes to the execution stream matching the account's live flag, then loads the
        /// orders to mirror; false means the caller must stop the engine.
        /// </summary>
        private async Task<bool> TrySetMasterAccountClient()
        {
            // Getting the client message stream
            var messages = _masterAccount.Model.IsLive ? _apiService.LiveObservable : _apiService.DemoObservable;
            // Only execution events are taken from the stream; all other Open API messages are
            // ignored here.
            var clientEvents = messages.OfType<ProtoOAExecutionEvent>();

            // The subscription exists before FillMirrorOrders finishes, so events can arrive
            // meanwhile. On failure, TryStop disposes it.
            _clientExecutionEventDisposable = clientEvents.Subscribe(async executionEvent =>
            {
                // Events for other trader accounts, or arriving before the master model is set,
                // are dropped.
                if (_masterAccount == null || _masterAccount.Model == null || executionEvent.CtidTraderAccountId != _masterAccount.AccountId) return;
                try
                {
                    await MasterAccountExecutionStream_Handler(executionEvent);
                }
                catch (Exception e)
                {
                    // Handler failures are reported through OnException instead of escaping the
                    // async lambda.
                    OnException?.Invoke(this, e);
                }
            });

            try
            {
                // Only the listed exception types turn into a false return; any other exception
                // propagates to TryStart.
                await _masterAccount.FillMirrorOrders(Profile, _accountsService);
                return true;
            }
            catch (Exception e) when (e is ArgumentNullException || e is NullReferenceException || e is TimeoutException || e is InvalidOperationException)
            {
                OnException?.Invoke(this, e);
                return false;
            }
        }
        #endregion

        #region Client Methods
        /// <summary>
        /// Wraps every send to a slave EA with a running check and error reporting that names the
        /// account and broker.
        /// </summary>
        private async Task SendMessage(TcpClient client, string message, CtraderToMt4SlaveAccount account)
        {
            // If the manager is no longer running just don't send the message
            if (!IsRunning || !client.Connected) return;

            try
            {
                await _server.SendMessage(client, message);
            }
            catch (Exception e)
            {
                var stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("An error occurred while trying to send a message to a slave account client/EA");
                stringBuilder.AppendLine($"Message: {message}");
                stringBuilder.AppendLine($"Slave Account #: {account.AccountNumber}");
                stringBuilder.AppendLine($"Slave Account Broker: {account.Broker}");
                stringBuilder.AppendLine($"Error:\n {e.Message}");
                // ObjectDisposedException and InvalidOperationException are reported and
                // swallowed; any other exception is reported and then rethrown to the awaiting
                // command method.
                bool isHandled = e is ObjectDisposedException || e is InvalidOperationException;
                if (!isHandled)
                {
                    stringBuilder.AppendLine("The program couldn't handle the error, so it throw it back and it might cause the program to crash or show an error popup.");
                    stringBuilder.AppendLine("The mirroring profile might not work properly or stopped already, please check!");
                }
                OnError?.Invoke(this, stringBuilder.ToString());
                OnException?.Invoke(this, e);
                if (!isHandled) throw;
            }
        }
        #endregion

        #region Generators
        /// <summary>
        /// Produces modify,intId,positionId,sl,tp and, for pending types, the price plus optional
        /// expiry. -1 is sent in place of a level the settings exclude, while an absent level with
        /// copying enabled is sent as 0.
        /// </summary>
        private string GetModifyOrderMessage(ProtoOAExecutionEvent executionEvent, bool copyStop, bool copyTarget, bool reverse, CtraderToMt4Symbol copySymbol)
        {
            var stopLossPrice = executionEvent.GetStopLossInPrice(copySymbol.Model, reverse);
            var takeProfitPrice = executionEvent.GetTakeProfitInPrice(copySymbol.Model, reverse);

            string message = $"modify,{executionEvent.Order.GetIntId()},{executionEvent.Order.PositionId}";
            message += $",{(copyStop ? stopLossPrice.GetValueOrDefault() : -1)}";
            message += $",{(copyTarget ? takeProfitPrice.GetValueOrDefault() : -1)}";

            // Special treatment for pending orders
            switch (executionEvent.Order.OrderType)
            {
                case ProtoOAOrderType.Limit:
                case ProtoOAOrderType.Stop:
                case ProtoOAOrderType.StopLimit:
                    // Getting exact in-price price
                    var price = executionEvent.Order.GetPrice();
                    // Only pending types carry a price, so the slave receives one or two more
                    // fields for them.
                    message += $",{price}";

                    if (executionEvent.Order.HasExpirationTimestamp)
                    {
                        var expiryTime = executionEvent.Order.GetExpiryTime();
                        if (expiryTime != null)
                            message += $",{expiryTime.Value.ToLocalTime():yyyy.MM.dd HH:mm}";
                    }
                    break;
            }
            return message;
        }

        /// <summary>
        /// Same layout as the event overload, built from a stored master order for syncing; expiry
        /// comes from the stored ExpiryTime.
        /// </summary>
        private string GetModifyOrderMessage(CtraderOrderModel order, bool copyStop, bool copyTarget, bool reverse, CtraderToMt4Symbol copySymbol)
        {
            var stopLossPrice = order.GetStopLossInPrice(copySymbol.Model, reverse);
            var takeProfitPrice = order.GetTakeProfitInPrice(copySymbol.Model, reverse);

            string message = $"modify,{order.GetIntId()},{order.PositionId}";
            message += $",{(copyStop ? stopLossPrice.GetValueOrDefault() : -1)}";
            message += $",{(copyTarget ? takeProfitPrice.GetValueOrDefault() : -1)}";

            // Special treatment for pending orders
            switch (order.Type)
            {
                case ProtoOAOrderType.Limit:
                case ProtoOAOrderType.Stop:
                case ProtoOAOrderType.StopLimit:
                    // Setting exact in-price price
                    message += $",{order.Price}";

                    if (order.ExpiryTime != null)
                        message += $",{order.ExpiryTime.Value.ToLocalTime():yyyy.MM.dd HH:mm}";
                    break;
            }
            return message;
        }
        #endregion

        /// <summary>
        ///     Handles the min equity checker timer
        /// </summary>
        private async void MinEquityCheckerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is one-shot and restarted in finally, so checks never overlap; a stopped
            // engine neither checks nor restarts it.
            if (!IsRunning) return;

            try
            {
                foreach (var slaveAccount in _slaveAccounts)
                {
                    // Slaves with MinEquity 0, already flagged, or without a client are skipped.
                    if (slaveAccount.MinEquity == 0 || slaveAccount.IsMinEquityReached || !_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var accountClient)) continue;
                    // Refreshes balance and equity by asking this slave's EA through the server.
                    await slaveAccount.UpdateBalanceAndEquity(_server, accountClient);
                    // The limit is inclusive: MinEquity 1000 with equity 1000 triggers. The flag
                    // is set before close_all is sent, so a later tick skips the account.
                    if (slaveAccount.Equity <= slaveAccount.MinEquity)
                    {
                        slaveAccount.IsMinEquityReached = true;
                        await SendMessage(accountClient, "0,close_all", slaveAccount);
                        var message = new StringBuilder();
                        message.AppendLine($"A slave account minimum equity loss has been reached and all of its open positions/orders has been closed");
                        message.AppendLine($"Slave Account #: {slaveAccount.AccountNumber}");
                        message.AppendLine($"Slave Account Broker: {slaveAccount.Broker}");
                        message.AppendLine($"The profile will not execute any trading operation on effected account unless you restart the profile");
                        OnError?.Invoke(this, message.ToString());
                    }
                }
            }
            finally 
            {
                // The timer is restarted even after an exception, as long as the engine still
                // runs.
                if(IsRunning) (sender as Timer)?.Start();
            }
        }

        #region IEngine Members

        /// <summary>
        /// The profile type that this engine handles
        /// </summary>
        public IProfile Profile => _profile;

        /// <summary>
        ///     Gets a value indecating whether this engine instance is running or not
        /// </summary>
        public bool IsRunning { get;private set; }

        /// <summary>
        ///     Occures when an exception has been occurred during the engine operation
        /// </summary>
        public event ExceptionEventHandler OnException;

        /// <summary>
        ///     The Error even that occures when there is a message that the engine's runner might need to know
        /// </summary>
        public event ErrorEventHandler OnError;

        /// <summary>
        ///     Occurres when the engine stops working
        /// </summary>
        public event StopEventHandler OnStop;

        /// <summary>
        /// Starts the current engine instance
        /// </summary>
        public async Task<bool> TryStart()
        {
            // A running engine is not started twice; the false return does not stop it.
            if (IsRunning) return false;

            // Set before any setup step so that a failing step's TryStop passes its running check
            // and undoes partial setup.
            IsRunning = true;

            // Try to set master account
            if (!await SetMasterAccount())
            {
                await TryStop();
                return false;
            }

            // Set all symbol models
            SetSymbolModels();

            // Set slave accounts symbol mappings
            SymbolMappingsReaderWriter.SetMappings(_slaveAccounts);

            // At the moment User Access Rights for accessing the Trading Functions for Live cTrader account is not enough
            // So it should be tested if master client available or not
            // Client availability test
            if (!await TrySetMasterAccountClient())
            {
                await TryStop();
                OnError?.Invoke(this, $"Couldn't start the profile because slave account(s) initialization has been failed");
                return false;
            }

            // The server starts before its handlers are attached, so a message arriving in between
            // would not be handled.
            _server.Start();
            _server.OnMessageReceivedEvent += Server_OnMessageReceivedEvent;
            _server.OnClientDisconnectedEvent += Server_OnClientDisconnectedEvent;

            // Starting minimum equity checker
            if (Profile.SlaveAccounts.Any(iSlaveAccount => iSlaveAccount.MinEquity > 0))
            {
                // AutoReset false makes each tick one-shot; the Elapsed handler restarts it.
                _minEquityCheckerTimer = new Timer { AutoReset = false, Interval = TimeSpan.FromSeconds(1).TotalMilliseconds };
                _minEquityCheckerTimer.Elapsed += MinEquityCheckerTimer_Elapsed;
                _minEquityCheckerTimer.Start();
            }
            
            return true;
        }
        
        /// <summary>
        /// Tries to stop the current engine instance
        /// </summary>
        public Task<bool> TryStop()
        {
            // Runs on the thread pool and returns false if already stopped.
            return Task.Run(() =>
            {
                if (!IsRunning) return false;

                IsRunning = false;
                // The subscription and timer go first so that no new events or equity checks start
                // while the server shuts down.
                _clientExecutionEventDisposable?.Dispose();
                _minEquityCheckerTimer?.Dispose();
                _masterAccount.Orders.Clear();

                // The server stops before its handlers are detached.
                _server.Stop();
                _server.OnMessageReceivedEvent -= Server_OnMessageReceivedEvent;
                _server.OnClientDisconnectedEvent -= Server_OnClientDisconnectedEvent;
                return true;
            });
        }

        /// <summary>
        /// Tries to restart the current engine instance
        /// </summary>
        public async Task<bool> TryRestart()
        {
            // Only a running engine is restarted; TryStart after TryStop redoes the whole setup,
            // including reloading the master account.
            if (_isRestarting) return false;
            if (!IsRunning) return false;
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
        /// Called when the connection returns. If the start fails, the engine is stopped and OnStop
        /// is raised so that the caller knows the profile is no longer mirroring.
        /// </summary>
        public async Task OnConnection()
        {
            var success = await TryStart();
            if (!success)
            {
                // Start method has been failed, disable it to avoid wrong copies
                await TryStop();
                OnStop?.Invoke(this, $"Couldn't start back the profile {Profile.Name} ({Profile.Type}) after" +
                                     $" disconnection");
            }
        }

        /// <summary>
        /// Called on disconnection; it stops only a running engine, and OnConnection later starts
        /// it again.
        /// </summary>
        public async Task OnDisconnection()
        {
            if (IsRunning) await TryStop();
        }
        #endregion
    }
}
