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
using Google.Protobuf;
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
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace melveVik.MirroringModule.Engines
{
    /// <summary>
    /// cTrader to MetaTrader 5 Engine class
    /// </summary>
    public class CtraderToMt5Engine : IEngine
    {
        /// <summary>
        /// OpenAPI service
        /// </summary>
        private readonly IOpenApiService _apiService;

        /// <summary>
        /// Trading accounts service
        /// </summary>
        private readonly ITradingAccountsService _accountsService;

        /// <summary>
        /// Profile instance
        /// </summary>
        private readonly CtraderToMt5Profile _profile;

        /// <summary>
        /// Accounts repository instance
        /// </summary>
        private readonly IEntityRepository<AccountModel> _accountsRepository;

        /// <summary>
        /// Profiles repository instance
        /// </summary>
        private readonly IEntityRepository<ProfileModel> _profilesRepository;

        /// <summary>
        /// Local MetaTrader 5 account server socket server
        /// </summary>
        private readonly MetaTraderAccountServer _server;

        /// <summary>
        /// Slave account clients collection
        /// </summary>
        private readonly ConcurrentDictionary<long, TcpClient> _slaveAccountClients = new();

        /// <summary>
        /// Master account's execution events connection
        /// </summary>
        private IDisposable _clientExecutionEventDisposable;

        /// <summary>
        /// Profile's slave accounts
        /// </summary>
        private readonly ConcurrentBag<CtraderToMt5SlaveAccount> _slaveAccounts;

        /// <summary>
        /// Indicates whether the profile is restarting or not
        /// </summary>
        private bool _isRestarting;

        /// <summary>
        /// Master account
        /// </summary>
        private CtraderMasterAccount _masterAccount;

        /// <summary>
        /// Slave accounts minimum equity checker timer
        /// </summary>
        private Timer _minEquityCheckerTimer;

        /// <inheritdoc/>
        public event ExceptionEventHandler OnException;

        /// <inheritdoc/>
        public event ErrorEventHandler OnError;

        /// <inheritdoc/>
        public event StopEventHandler OnStop;

        /// <summary>
        /// CtraderToMt5Engine constructor
        /// </summary>
        /// <param name="profile">Profile instance</param>
        /// <param name="accountsRepository">Accounts repository instance</param>
        /// <param name="profilesRepository">Profiles repository instance</param>
        /// <param name="apiService">cTrader's open API service instance</param>
        /// <param name="accountsService">Trading accounts service instance</param>
        public CtraderToMt5Engine(CtraderToMt5Profile profile, IEntityRepository<AccountModel> accountsRepository, IEntityRepository<ProfileModel> profilesRepository,
            IOpenApiService apiService, ITradingAccountsService accountsService)
        {
            _profile = profile;
            _accountsRepository = accountsRepository;
            _profilesRepository = profilesRepository;
            _apiService = apiService;
            _accountsService = accountsService;
            _slaveAccounts = new(_profile.RelationalSlaveAccounts);
            ResetSlaveAccounts();
            _server = new MetaTraderAccountServer(_profile.Port);
        }

        #region Properties

        /// <inheritdoc/>
        public IProfile Profile => _profile;

        /// <inheritdoc/>
        public bool IsRunning { get; private set; }

        #endregion

        #region Event handlers

        /// <summary>
        /// Master account's execution stream event handler
        /// This will caught by the engine every time a order/position has been executed on master account
        /// </summary>
        /// <param name="executionEvent">Execution event instance</param>
        private async Task MasterAccountExecutionStream_Handler(ProtoOAExecutionEvent executionEvent)
        {
            if (executionEvent.HasErrorCode || executionEvent.Order is null || executionEvent.Order.OrderStatus == ProtoOAOrderStatus.OrderStatusRejected)
            {
                // Handle response errors
                if (executionEvent.HasErrorCode)
                    OnError?.Invoke(this, executionEvent.ErrorCode);

                return; // Stop running the function
            }

            // Get the symbol instance
            var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.SymbolId == executionEvent.Order.TradeData.SymbolId && iSymbol.Model != null);
            if (copySymbol is null || !copySymbol.IsSelected)
                return; // Stop running the function

            switch (executionEvent.ExecutionType)
            {
                case ProtoOAExecutionType.OrderCancelled:
                    if (executionEvent.Order.IsPending())
                    {
                        // Request from slave accounts to cancel their orders
                        await CancelOrderOnSlaveAccounts(executionEvent);
                    }
                    else if (executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                    {
                        // Request from slave accounts to modify their orders with new stop loss/take profit
                        await ModifyOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    break;
                case ProtoOAExecutionType.OrderFilled:
                case ProtoOAExecutionType.OrderPartialFill:
                    if (executionEvent.Order.ClosingOrder)
                    {
                        await CloseOrderOnSlaveAccounts(executionEvent, copySymbol);
                        return; // Stop running the function
                    }
                    else if (executionEvent.Deal?.ClosePositionDetail?.HasClosedVolume == true)
                    {
                        // Request from slave accounts to close their orders
                        await CloseOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }

                    // Request from slave accounts to open new orders
                    await ExecuteOrderOnSlaveAccounts(executionEvent, copySymbol);
                    break;
                case ProtoOAExecutionType.OrderAccepted:
                    if (executionEvent.Order.IsPending())
                    {
                        // Request from slave accounts to create new orders
                        await ExecuteOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    else if (executionEvent.Order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
                    {
                        // Request from slave accounts to modify their order with new stop loss/take profit
                        await ModifyOrderOnSlaveAccounts(executionEvent, copySymbol);
                    }
                    break;
                case ProtoOAExecutionType.OrderReplaced:
                    // Request from slave accounts to modify their orders with new details (prices, sl, tp, volume, data)
                    await ModifyOrderOnSlaveAccounts(executionEvent, copySymbol);
                    break;
            }
        }
        #endregion

        #region Methods

        /// <inheritdoc/>
        public async Task<bool> TryStart()
        {
            if (IsRunning)
                return false; // Stop running the function

            IsRunning = true; // Change running status to running

            // Set master account and its model
            if (!await SetMasterAccount())
            {
                await TryStop(); // Stop the profile

                return false; // Stop running the function
            }

            // Set profile symbols models
            SetSymbolModels();

            // Set slave account symbol mappings
            SymbolMappingsReaderWriter.SetMappings(_slaveAccounts);

            // Start cTrader's master account client
            if (!await TrySetMasterAccountClient())
            {
                await TryStop(); // Stop the profile

                OnError?.Invoke(this, $"Couldn't start the profile because slave account(s) initialization has been failed");

                return false; // Stop running the function
            }

            // Start MetaTrader account server
            _server.Start();

            // Subscribe to Mt5 EA client messages
            _server.OnMessageReceivedEvent += Server_OnMessageReceivedEvent;
            _server.OnClientDisconnectedEvent += Server_OnClientDisconnectedEvent;

            // Handle slave accounts timer if it's necessary
            if (Profile.SlaveAccounts.Any(iSlaveAccount => iSlaveAccount.MinEquity > 0))
            {
                // Create slave accounts timer
                _minEquityCheckerTimer = new Timer()
                {
                    AutoReset = false,
                    Interval = TimeSpan.FromSeconds(1).TotalMilliseconds,
                };
                _minEquityCheckerTimer.Elapsed += MinEquityCheckerTimer_Elapsed;
                _minEquityCheckerTimer.Start(); // Start timer
            }

            return true; // Stop running the function
        }

        /// <inheritdoc/>
        public Task<bool> TryStop() => Task.Run(() =>
        {
            if (!IsRunning)
                return false; // Stop running the function

            IsRunning = false; // Change running status to not running

            // Unsubscribe from cTrader's execution stream events
            _clientExecutionEventDisposable?.Dispose();

            // Stop timer
            _minEquityCheckerTimer?.Dispose();

            // Clear orders
            _masterAccount.Orders.Clear();

            // Stop MetaTrader account server
            _server.Stop();

            // Unsubscribe from Mt5 EA client messages
            _server.OnMessageReceivedEvent -= Server_OnMessageReceivedEvent;
            _server.OnClientDisconnectedEvent -= Server_OnClientDisconnectedEvent;

            return true; // Stop running the function
        });

        /// <inheritdoc/>
        public async Task<bool> TryRestart()
        {
            if (_isRestarting)
                return false; // Stop running the function

            if (!IsRunning)
                return false; // Stop running the function

            _isRestarting = true; // Change restarting status to restarting

            try
            {
                // Stop the profile if it's not
                await TryStop();

                // Start the profile
                return await TryStart();
            }
            finally
            {
                _isRestarting = false; // Change restarting status to not restarting
            }
        }

        /// <inheritdoc/>
        public async Task OnConnection()
        {
            // Start engine
            if (!await TryStart())
            {
                await TryStop(); // Stop the profile

                // Request to stop (remove) the profile
                OnStop?.Invoke(this, $"Couldn't start back the profile {Profile.Name} ({Profile.Type}) after" +
                    $" disconnection");
            }
        }

        /// <inheritdoc/>
        public async Task OnDisconnection()
        {
            if (IsRunning)
                await TryStop(); // Stop the profile
        }

        #endregion

        #region Private (Event handlers)

        /// <summary>
        /// Server's client message received event Handler
        /// </summary>
        /// <param name="server">Server instance</param>
        /// <param name="client">TCP client instance</param>
        /// <param name="message">Message received from the client</param>
        private async void Server_OnMessageReceivedEvent(MetaTraderAccountServer server, TcpClient client, string message)
        {
            if (server != _server || string.IsNullOrEmpty(message))
                return; // Stop running the function

            var fields = message.Split(',');
            if (fields.Length > 1 && fields[1].Equals("Error", StringComparison.OrdinalIgnoreCase))
            {
                OnError?.Invoke(this, $"Received an error message from MetaTrader 5 Slave EA:\n {message}");
                return; // Stop running the function
            }

            // Get the client's account
            var accountClient = _slaveAccountClients.Select(iAccountClient => new KeyValuePair<long, TcpClient>?(iAccountClient)).FirstOrDefault(iAccountClient => iAccountClient!.Value.Value == client);
            if (accountClient is null && fields[0].Equals("connected", StringComparison.OrdinalIgnoreCase) && fields.Length == 3)
            {
                // Try to get the message parameters
                if (!long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var accountNumber))
                {
                    OnError?.Invoke(this, $"Received an invalid message from MetaTrader 5 Slave EA:\n {message}");
                    return; // Stop running the function
                }

                // Get the client's slave account
                var slaveAccount = _slaveAccounts.FirstOrDefault(iSlaveAccount => iSlaveAccount.AccountNumber == accountNumber);
                if (slaveAccount is null)
                    return; // Stop running the function

                // Add or update slave account client
                if (_slaveAccountClients.ContainsKey(accountNumber))
                    _slaveAccountClients.Remove(accountNumber, out _);
                _slaveAccountClients.AddOrUpdate(accountNumber, client, (number, oldClient) => client);

                // Set slave account properties
                await server.SendMessage(client, $"0,profile,{Profile.Name}");

                // Request slave account symbols
                if (!slaveAccount.IsMinEquityReached)
                {
                    await Task.Delay(500);
                    await server.SendMessage(client, $"0,symbols");
                }
            }
            else if (accountClient is not null)
            {
                // Get message's client slave account
                var slaveAccount = _slaveAccounts.FirstOrDefault(iAccount => iAccount.AccountNumber == accountClient.Value.Key);
                if (slaveAccount is null)
                {
                    OnError?.Invoke(this, $"Received a message for a slave account ({accountClient.Value.Key}) that is not in profile slave accounts, messsage: \n{message}");
                    return; // Stop running the function
                }

                // Don't handle messages if the account is stopped
                if (slaveAccount.IsMinEquityReached)
                    return; // Stop running the function

                if (message.StartsWith("symbols\r\n", StringComparison.OrdinalIgnoreCase))
                {
                    OnSymbolsReceived(message, slaveAccount);

                    if (slaveAccount.Symbols?.Length > 0)
                    {
                        // Request account orders
                        await server.SendMessage(client, $"0,orders");
                    }
                }
                else if (message.StartsWith("orders\r\n", StringComparison.OrdinalIgnoreCase))
                {
                    await OnOrdersReceived(message, slaveAccount);
                }
            }
            else
            {
                OnError?.Invoke(this, $"Received an invalid message from MetaTrader 5 Slave EA:\n {message}");
                return; // Stop running the function
            }
        }

        /// <summary>
        /// Server's client disconnected event Handler
        /// </summary>
        /// <param name="server">Server instance</param>
        /// <param name="client">TCP client instance</param>
        private void Server_OnClientDisconnectedEvent(MetaTraderAccountServer server, TcpClient client)
        {
            if (server != _server)
                return; // Stop running the function

            // Remove disconnected slave account from clients list
            foreach (var slaveAccount in _slaveAccounts)
            {
                // Get slave account client
                if (_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var accountClient))
                {
                    // Check slave account client is not running anymore
                    if (accountClient == client || !accountClient.Connected)
                    {
                        _slaveAccountClients.TryRemove(slaveAccount.AccountNumber, out _);

                        // Show error message
                        var builder = new StringBuilder();
                        builder.AppendLine("A slave account client has been disconnected.");
                        builder.AppendLine("Due to slave account disconnection melveVik will not be able to copy orders on it.");
                        builder.AppendLine($"Slave Account #: {slaveAccount.AccountNumber}");
                        builder.AppendLine($"Slave Account Broker: {slaveAccount.Broker}");
                        builder.AppendLine($"For reconnecting the slave account please restart its MetaTrader slave EA or if it didn't worked restart the mirroring profile on melveVik");
                        OnError?.Invoke(this, builder.ToString());
                    }
                }
            }
        }

        #endregion

        #region Private (Trading)

        /// <summary>
        /// Execute master account order/position on all slave accounts in current profile
        /// </summary>
        /// <param name="executionEvent">Execution event instance</param>
        /// <param name="copySymbol">Copy symbol instance</param>
        private async Task ExecuteOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToMt5Symbol copySymbol)
        {
            // Add/update new order to master orders
            AddOrUpdateMasterOrder(executionEvent, copySymbol);

            foreach (var slaveAccount in _slaveAccounts)
            {
                // Skip slave accounts that their symbols aren't received yet
                if (slaveAccount.Orders is null)
                    continue; // Go to next itteration

                await ExecuteOrder(slaveAccount, executionEvent, copySymbol);
            }
        }

        /// <summary>
        /// Modify master account order/position on all slave accounts in current profile
        /// </summary>
        /// <param name="executionEvent">Execution event instance</param>
        /// <param name="copySymbol">Copy symbol instance</param>
        private async Task ModifyOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToMt5Symbol copySymbol)
        {
            foreach (var slaveAccount in _slaveAccounts)
            {
                // Skip slave account if it isn't running, its symbols aren't received yet or the account client isn't received yet
                if (slaveAccount.IsMinEquityReached || slaveAccount.Orders is null ||
                    !_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client))
                    continue; // Go to next itteration

                // Skip if the account order's type isn't in profile valid types
                if (!slaveAccount.IsOrderTypeValid(executionEvent.Order) && executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
                    continue; // Go to next itteration

                switch (executionEvent.Order.OrderType)
                {
                    case ProtoOAOrderType.StopLossTakeProfit:
                        // Skip if the account order's trade side isn't valid
                        if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Position.TradeData.TradeSide))
                            continue; // Go to next itteration

                        break;
                    case ProtoOAOrderType.Stop:
                    case ProtoOAOrderType.Limit:
                    case ProtoOAOrderType.StopLimit:
                        // Skip if account's order trade side isn't valid
                        if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Order.TradeData.TradeSide))
                            continue; // Go to next itteration

                        // Get received order from storage
                        if (!_masterAccount.Orders.TryGetValue(executionEvent.Order.PositionId, out var receivedOrder))
                            continue; // Go to next itteration

                        if (receivedOrder.Volume != executionEvent.Order.GetVolume())
                        {
                            // Close original order
                            await CancelOrder(slaveAccount, executionEvent);

                            // Execute order again based on the new values
                            await ExecuteOrder(slaveAccount, executionEvent, copySymbol);

                            continue; // Go to next itteration
                        }
                        break;
                }

                var (copyStop, copyTarget) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

                // Get modify order message
                var modifyMessage = GetModifyOrderMessage(executionEvent, copyStop, copyTarget, slaveAccount.ReverseTrading, copySymbol);
                if (!string.IsNullOrWhiteSpace(modifyMessage))
                {
                    // Create message
                    var message = $"{slaveAccount.AccountNumber},{modifyMessage}";

                    // Send message
                    await SendMessage(client, message, slaveAccount);
                }
            }

            // Update master order
            if (executionEvent.ExecutionType != ProtoOAExecutionType.OrderCancelled)
                AddOrUpdateMasterOrder(executionEvent, copySymbol);
        }

        /// <summary>
        /// Cancel master account order/position on all slave accounts in current profile
        /// </summary>
        /// <param name="executionEvent">Execution event instance</param>
        private async Task CancelOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent)
        {
            foreach (var slaveAccount in _slaveAccounts)
            {
                // Skip slave accounts their symbols aren't received yet
                if (slaveAccount.Orders is null)
                    continue; // Go to next itteration

                await CancelOrder(slaveAccount, executionEvent);
            }

            // Remove master order from storage
            if (_masterAccount.Orders.ContainsKey(executionEvent.Order.PositionId))
                _masterAccount.Orders.TryRemove(executionEvent.Order.PositionId, out _);
        }

        /// <summary>
        /// Close master account order/position on all slave accounts in current profile or modifies their volume based on percentage
        /// of closed volume in master account
        /// </summary>
        /// <param name="executionEvent">Execution event instance</param>
        /// <param name="copySymbol">Copy symbol instance</param>
        private async Task CloseOrderOnSlaveAccounts(ProtoOAExecutionEvent executionEvent, CtraderToMt5Symbol copySymbol)
        {
            foreach (var slaveAccount in _slaveAccounts)
            {
                // Skip slave account if it isn't running, its symbols aren't received yet or the account client isn't received yet
                if (slaveAccount.IsMinEquityReached || slaveAccount.Orders is null ||
                    !_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client))
                    continue; // Go to next itteration

                // Skip if the account order's type isn't in profile valid types
                if (!slaveAccount.IsOrderTypeValid(executionEvent.Order) && executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit)
                    continue; // Go to next itteration

                // Skip if the account order's trade side isn't valid
                if (!slaveAccount.IsOrderTradeSideValid(executionEvent.Position.TradeData.TradeSide))
                    continue; // Go to next itteration

                // Get symbol name
                var symbolName = slaveAccount.GetSymbol(copySymbol.Name);
                if (string.IsNullOrEmpty(symbolName))
                    continue; // Go to next itteration

                // Get symbol
                var symbol = GetSymbol(slaveAccount, symbolName);
                if (symbol is null)
                    continue; // Go to next itteration

                decimal? volume;
                var orderId = executionEvent.Order.GetIntId();

                // Get order volume in lot
                var orderVolumeInLot = await slaveAccount.GetOrderVolumeInLots(executionEvent.Order.PositionId, orderId, _server, client);
                if (orderVolumeInLot is not null)
                {
                    // Volume normalizing check
                    if (executionEvent.Position.TradeData.Volume == 0 || (executionEvent.Position.TradeData.Volume * 2) == executionEvent.Order.ExecutedVolume &&
                        executionEvent.Deal is not null && executionEvent.Deal.ClosePositionDetail is not null &&
                        executionEvent.Deal.ClosePositionDetail.ClosedVolume == executionEvent.Position.TradeData.Volume)
                    {
                        volume = orderVolumeInLot;
                    }
                    else
                    {
                        // Get closing volume
                        var closingPercent = executionEvent.GetClosedVolumePercent();
                        volume = orderVolumeInLot.Value * closingPercent;
                    }
                }
                else
                {
                    // Get volume in lot
                    volume = await slaveAccount.GetVolumeInLots(executionEvent.Order.ExecutedVolume, _masterAccount, copySymbol.Model, symbol, _accountsService, _server, client);
                }
                if (volume is null)
                    continue; // Go to next itteration

                // Normalize volume
                volume = symbol.NormalizeVolume(volume.Value);

                // Create close message
                var message = $"{slaveAccount.AccountNumber},close,{executionEvent.Order.PositionId},{executionEvent.Order.GetTypeString(slaveAccount.ReverseTrading)},{volume},{symbol.Name},{slaveAccount.GetSlippage(copySymbol.Name)}";

                // Send message
                await SendMessage(client, message, slaveAccount);
            }

            // Get order from storage
            if (!_masterAccount.Orders.TryGetValue(executionEvent.Order.PositionId, out var receivedOrder))
                return; // Stop running the function

            // Remove received order from storage
            if (executionEvent.Order.GetVolume() == receivedOrder.Volume)
                RemoveMasterOrder(executionEvent.Order.PositionId);
            else
                AddOrUpdateMasterOrder(executionEvent, copySymbol); // Update master order
        }

        /// <summary>
        /// Get symbol from slave account with specified name
        /// </summary>
        /// <param name="slaveAccount">Slave account instance</param>
        /// <param name="symbolName">Symbol name</param>
        private Mt5Symbol GetSymbol(CtraderToMt5SlaveAccount slaveAccount, string symbolName)
        {
            if (slaveAccount.Symbols is null)
            {
                OnError?.Invoke(this, $"The slave account {slaveAccount.AccountNumber} symbols aren't received");
                return null; // Stop running the function
            }

            // Get symbol
            var symbol = slaveAccount.GetMetaTraderSymbol<Mt5Symbol>(symbolName);
            if (symbol is null)
                OnError?.Invoke(this, $"Couldn't find the slave account {slaveAccount.AccountNumber} symbol {symbolName}");

            return symbol;
        }

        /// <summary>
        /// Add a new order to profile's master account orders or update an old order
        /// </summary>
        /// <param name="executionEvent">Execution event instance</param>
        /// <param name="copySymbol">Copy symbol instance</param>
        private void AddOrUpdateMasterOrder(ProtoOAExecutionEvent executionEvent, CtraderToMt5Symbol copySymbol)
        {
            // Check order is pending or not
            CtraderOrderModel order;
            if (executionEvent.Order.IsPending())
                order = new CtraderOrderModel(executionEvent.Order); // Create a new pending order and save to new order
            else
                order = new CtraderOrderModel(executionEvent.Position, copySymbol.Model); // Create a new position and save to new order

            // Remove old order
            RemoveMasterOrder(order.PositionId);

            // Add new order to orders
            _masterAccount.Orders.TryAdd(order.PositionId, order);
        }

        /// <summary>
        /// Remove an order from profile's master account orders with specified id
        /// </summary>
        /// <param name="id">Order id</param>
        private void RemoveMasterOrder(long id)
        {
            // Remove order due to it already exists
            if (_masterAccount.Orders.ContainsKey(id))
                _masterAccount.Orders.TryRemove(id, out _);
        }

        /// <summary>
        /// Cancel slave account order/position
        /// </summary>
        /// <param name="slaveAccount">Slave account instance</param>
        /// <param name="executionEvent">Execution event instance</param>
        private async Task CancelOrder(CtraderToMt5SlaveAccount slaveAccount, ProtoOAExecutionEvent executionEvent)
        {
            // Create close message
            var closeMessage = $"close,{executionEvent.Order.PositionId}";

            // Skip slave account if it isn't running or the its client isn't received yet
            // Or skip if the account order's type isn't in profile valid types
            // Skip if the account order's trade side isn't valid
            if (slaveAccount.IsMinEquityReached || !_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client) || (!slaveAccount.IsOrderTypeValid(executionEvent.Order) &&
                executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit) || !slaveAccount.IsOrderTradeSideValid(executionEvent.Order.TradeData.TradeSide))
                return; // Stop running the function

            // Send message
            var message = $"{slaveAccount.AccountNumber},{closeMessage},{executionEvent.Order.GetTypeString(slaveAccount.ReverseTrading)}";
            await SendMessage(client, message, slaveAccount);
        }

        /// <summary>
        /// Execute master account order/position on a slave account
        /// </summary>
        /// <param name="slaveAccount">Slave account instance</param>
        /// <param name="executionEvent">Execution event instance</param>
        /// <param name="copySymbol">Copy symbol instance</param>
        private async Task ExecuteOrder(CtraderToMt5SlaveAccount slaveAccount, ProtoOAExecutionEvent executionEvent, CtraderToMt5Symbol copySymbol)
        {
            // Skip slave account if it isn't running or the its client isn't received yet
            // Or skip if the account order's type isn't in profile valid types
            // Skip if the account order's trade side isn't valid
            // Skip if the order pending trigger method isn't valid
            if (slaveAccount.IsMinEquityReached || slaveAccount.IgnoreNewTrades || !_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client) ||
                (!slaveAccount.IsOrderTypeValid(executionEvent.Order) && executionEvent.Order.OrderType != ProtoOAOrderType.StopLossTakeProfit) ||
                (!slaveAccount.IsOrderTradeSideValid(executionEvent.Order.TradeData.TradeSide) || (executionEvent.Order.OrderType.IsPending() &&
                executionEvent.Order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled && slaveAccount.IsOrderTypeValid(executionEvent.Order.OrderType))))
                return; // Stop running the function

            // Get symbol name
            var symbolName = slaveAccount.GetSymbol(copySymbol.Name);
            if (string.IsNullOrEmpty(symbolName))
                return; // Stop running the function

            // Get symbol
            var symbol = GetSymbol(slaveAccount, symbolName);
            if (symbol is null)
                return; // Stop running the function

            // Get traded volume
            var volumeInCent = executionEvent.Order.GetVolume();
            if (executionEvent.Deal is not null && executionEvent.Deal.ClosePositionDetail is not null && executionEvent.Deal.ClosePositionDetail.HasClosedVolume)
                volumeInCent = volumeInCent - executionEvent.Deal.ClosePositionDetail.ClosedVolume;

            // Get volume in lot
            var volumeInLot = await slaveAccount.GetVolumeInLots(volumeInCent, _masterAccount, copySymbol.Model, symbol, _accountsService, _server, client);
            if (volumeInLot is null)
                return; // Stop running the function

            // Get order type
            var orderType = executionEvent.Order.GetTypeString(slaveAccount.ReverseTrading);
            if (string.IsNullOrEmpty(orderType))
                return; // Stop running the function

            // Get order trade side
            var tradeSide = executionEvent.Order.GetTradeSide(slaveAccount.ReverseTrading);

            // Get order trade side string
            var orderTradeSide = tradeSide.ToString().ToLower(CultureInfo.InvariantCulture);

            // Get order stop loss/take profit
            var orderStopLossInPrice = executionEvent.GetStopLossInPrice(copySymbol.Model, slaveAccount.ReverseTrading);
            var orderTakeProfitInPrice = executionEvent.GetTakeProfitInPrice(copySymbol.Model, slaveAccount.ReverseTrading);

            // Get symbol mapping if this account is using it
            ISymbolMapping mapping = null;
            if (slaveAccount.SymbolMappingType == SymbolMappingType.Manual)
                mapping = slaveAccount.GetSymbolMapping(copySymbol.Name);

            // Check account is using symbol mappings
            double? stopLoss;
            double? takeProfit;
            if (mapping is not null)
            {
                stopLoss = mapping.CopyStopLoss ? orderStopLossInPrice : null;
                takeProfit = mapping.CopyTakeProfit ? orderTakeProfitInPrice : null;
            }
            else
            {
                stopLoss = orderStopLossInPrice;
                takeProfit = orderTakeProfitInPrice;
            }

            var slippage = slaveAccount.GetSlippage(copySymbol.Name);
            var createMessage = $"{slaveAccount.AccountNumber},create,{symbol.Name},{orderType},{orderTradeSide},{volumeInLot}," +
                $"{slippage},{stopLoss ?? 0},{takeProfit ?? 0},{executionEvent.Order.PositionId}";
            if (executionEvent.Order.IsPending())
            {
                // Get order entry price
                var price = executionEvent.Order.GetPrice();

                // Append pending order's trade details
                createMessage = $"{createMessage},{price}";
                if (orderType.Equals("stoplimit", StringComparison.OrdinalIgnoreCase))
                {
                    // Get order limit price
                    var limitPrice = executionEvent.Order.GetLimitPrice(tradeSide);

                    createMessage = $"{createMessage},{limitPrice}";
                }
                else
                {
                    createMessage += ",";
                }

                // Get expiry if available
                if (executionEvent.Order.HasExpirationTimestamp)
                {
                    // Get expiry
                    var expiry = executionEvent.Order.GetExpiryTime();
                    if (expiry is not null) // Append expiry to create message
                        createMessage = $"{createMessage},{expiry:yyyy.MM.dd HH:mm}";
                }
            }

            // Send message
            await SendMessage(client, createMessage, slaveAccount);
        }

        #endregion

        #region Private (Helpers)

        /// <summary>
        /// Sets all profile's slave accounts values to zero
        /// </summary>
        private void ResetSlaveAccounts()
        {
            foreach (var slaveAccount in _slaveAccounts)
            {
                // Reset values
                slaveAccount.Balance = 0;
                slaveAccount.Equity = 0;
                slaveAccount.IsMinEquityReached = false;
            }
        }

        /// <summary>
        /// Slave account orders received event handler
        /// </summary>
        /// <param name="orders">Orders csv format</param>
        /// <param name="slaveAccount">Slave account instance</param>
        private async Task OnOrdersReceived(string orders, CtraderToMt5SlaveAccount slaveAccount)
        {
            // Process orders
            orders = orders.Replace("orders\r\n", string.Empty, StringComparison.OrdinalIgnoreCase);
            MetaTraderOrderModel[] receivedOrders;
            try
            {
                // Create and configure csv reader
                using var stringReader = new StringReader(orders);
                using var reader = new CsvReader(stringReader, CultureInfo.InvariantCulture, false);

                // Read records
                receivedOrders = reader.GetRecords<MetaTraderOrderModel>().ToArray();
            }
            catch (Exception e) when (e is IOException || e is ArgumentNullException || e is CsvHelperException)
            {
                OnException?.Invoke(this, e);
                return; // Stop running the function
            }

            // Handle open orders
            if (slaveAccount.SyncOpenOrders)
                await SyncOpenOrders(slaveAccount, receivedOrders);

            // Handle closed orders
            if (slaveAccount.SyncClosedOrders)
                await SyncClosedOrders(slaveAccount, receivedOrders);

            // Dispose old orders
            var currentOrders = new ConcurrentDictionary<long, MetaTraderOrderModel>();
            foreach (var order in receivedOrders)
                currentOrders.TryAdd(order.Ticket, order);
            slaveAccount.Orders = currentOrders;
        }

        /// <summary>
        /// Slave account symbols received event handler
        /// </summary>
        /// <param name="symbols">Symbols csv format</param>
        /// <param name="slaveAccount">Slave account instance</param>
        private void OnSymbolsReceived(string symbols, CtraderToMt5SlaveAccount slaveAccount)
        {
            // Process symbols
            symbols = symbols.Replace("symbols\r\n", string.Empty, StringComparison.OrdinalIgnoreCase);
            var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HeaderValidated = null,
                MissingFieldFound = null,
            };
            try
            {
                // Create and configure csv reader
                using var stringReader = new StringReader(symbols);
                using var reader = new CsvReader(stringReader, configuration);

                // Read records
                slaveAccount.Symbols = reader.GetRecords<Mt5ToCtraderSymbol>().ToArray();
            }
            catch (Exception e) when (e is IOException || e is ArgumentNullException || e is CsvHelperException)
            {
                OnException?.Invoke(this, e);
                return; // Stop running the function
            }

            if (slaveAccount.Symbols.Length == 0)
                OnError?.Invoke(this, $"No symbol returned for slave account {slaveAccount.AccountNumber}");
        }

        /// <summary>
        /// Configures master account instance, When this function gets executed it sets account, profile,
        /// token and account's model of the configured MasterAccount in current profile instance
        /// </summary>
        /// <returns>Returns true when master account configured</returns>
        private async Task<bool> SetMasterAccount()
        {
            // Set master account
            _masterAccount = _profile.RelationalMasterAccount;

            // Set account
            _masterAccount.Model = await _accountsRepository.GetAll().ContinueWith(task =>
            {
                // Get account by account id
                return task.Result.FirstOrDefault(account => account.Id == _masterAccount.AccountId);
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
            if (_masterAccount.Model is null)
            {
                OnError?.Invoke(this, $"Couldn't get the {_masterAccount.AccountNumber} master account model from database");
                return false; // Stop running the function
            }

            // Set token
            _masterAccount.Token = await _profilesRepository.GetAll().ContinueWith(task =>
            {
                // Get token from profiles by user id
                return task.Result.FirstOrDefault(profile => profile.UserId == _masterAccount.Model.UserId)?.Token;
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
            if (_masterAccount.Token is null)
            {
                OnError?.Invoke(this, $"Couldn't get the {_masterAccount.AccountNumber} master account token from database");
                return false; // Stop running the function
            }

            // Set profile
            _masterAccount.Model.ProfileModel!.Token = _masterAccount.Token;

            // Clear orders
            _masterAccount.Orders.Clear();

            // Get master account open orders
            await _accountsService.GetAccountModelById(_masterAccount.Model.Id, true, true);

            return true; // Stop running the function
        }

        /// <summary>
        /// Setss master and slave accounts copy symbol instances in current profile
        /// </summary>
        private void SetSymbolModels()
        {
            foreach (var copySymbol in _profile.RelationalSymbols)
                copySymbol.Model = _masterAccount.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == copySymbol.SymbolId);
        }

        /// <summary>
        /// Tries to connect master account client to the open API
        /// </summary>
        /// <returns>Returns true in case of client initialization successfull</returns>
        private async Task<bool> TrySetMasterAccountClient()
        {
            // Subscribe to client's execution events
            var clientObservable = _masterAccount.Model.IsLive ? _apiService.LiveObservable : _apiService.DemoObservable;
            _clientExecutionEventDisposable = clientObservable.OfType<ProtoOAExecutionEvent>().Subscribe(async executionEvent =>
            {
                // Check the event belongs to the master account
                if (_masterAccount is null || _masterAccount.Model is null || executionEvent.CtidTraderAccountId != _masterAccount.AccountId)
                    return; // Stop running the function

                try
                {
                    await MasterAccountExecutionStream_Handler(executionEvent);
                }
                catch (Exception e)
                {
                    OnException?.Invoke(this, e);
                }
            });

            // Syncing master account
            try
            {
                await _masterAccount.FillMirrorOrders(Profile, _accountsService);
                return true;
            }
            catch (Exception e) when (e is ArgumentNullException || e is NullReferenceException || e is TimeoutException || e is InvalidOperationException)
            {
                OnException?.Invoke(this, e);
                return false; // Stop running the function
            }
        }

        /// <summary>
        /// Close a slave account position
        /// </summary>
        /// <param name="slaveAccount">Slave account instance</param>
        /// <param name="positionId">Position id</param>
        /// <param name="orderType">Order trade type</param>
        /// <param name="volume">Order volume</param>
        /// <param name="copySymbol">Copy symbol instance</param>
        private async Task CloseOrder(CtraderToMt5SlaveAccount slaveAccount, long positionId, string orderType, decimal volume, CtraderToMt5Symbol copySymbol)
        {
            // Skip slave account if its client isn't received yet
            if (!_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client))
                return; // Stop running the function

            // Get symbol name
            var symbolName = slaveAccount.GetSymbol(copySymbol.Name);
            if (string.IsNullOrEmpty(symbolName))
                return; // Stop running the function

            // Create close message
            var message = $"{slaveAccount.AccountNumber},close,{positionId},{orderType}," +
                $"{volume},{symbolName},{slaveAccount.GetSlippage(copySymbol.Name)}";

            // Send message
            await SendMessage(client, message, slaveAccount);
        }

        /// <summary>
        /// Send message to specified slave account
        /// </summary>
        /// <param name="account">Slave account instance</param>
        /// <param name="client">Client instance</param>
        /// <param name="message">Message</param>
        private async Task SendMessage(TcpClient client, string message, CtraderToMt5SlaveAccount account)
        {
            // Don't send message if the client or profile isn't running
            if (!IsRunning || !client.Connected)
                return; // Stop running the function

            try
            {
                // Execute order
                await _server.SendMessage(client, message);
            }
            catch (Exception e)
            {
                var builder = new StringBuilder();
                builder.AppendLine($"An error occurred while trying to send a message to a slave account client/EA");
                builder.AppendLine($"Message: {message}");
                builder.AppendLine($"Slave Account #: {account.AccountNumber}");
                builder.AppendLine($"Slave Account Broker: {account.Broker}");
                builder.AppendLine($"Error:\n {e.Message}");
                var autoHandled = e is ObjectDisposedException || e is InvalidOperationException;
                if (!autoHandled)
                {
                    builder.AppendLine("The program couldn't handle the error, so it throw it back and it might cause the program" +
                        " to crash or show an error popup.");
                    builder.AppendLine("The mirroring profile might not work properly or stopped already, please check!");
                }
                OnError?.Invoke(this, builder.ToString());
                OnException?.Invoke(this, e);

                // If the error handle can't handle it
                // Throw the error back, this might cause the program to close/crash
                if (!autoHandled)
                    throw;
            }
        }

        /// <summary>
        /// Get modify order message that can be send to each slave account
        /// </summary>
        /// <param name="executionEvent">Execution event instance</param>
        /// <param name="copyStop">Indicates whether the stop loss should be copied or not</param>
        /// <param name="copyTarget">Indicates whether the take profit should be copied or not</param>
        /// <param name="reverse">Indicated whether the order should be traded to reverse direction or not</param>
        /// <param name="copySymbol">Copy symbol instance</param>
        private string GetModifyOrderMessage(ProtoOAExecutionEvent executionEvent, bool copyStop, bool copyTarget, bool reverse, CtraderToMt5Symbol copySymbol)
        {
            // Get received order from storage
            if (!_masterAccount.Orders.TryGetValue(executionEvent.Order.PositionId, out var receivedOrder))
                return string.Empty; // Stop running the function

            // Get order type
            var orderType = receivedOrder.GetTypeString(reverse);

            // Get order trade side
            var tradeSide = receivedOrder.GetTradeSide(reverse);

            // Create modify message
            var message = $"modify,{executionEvent.Order.PositionId},{orderType}";

            // Get order stop loss/take profit
            var orderStopLossInPrice = executionEvent.GetStopLossInPrice(copySymbol.Model, reverse);
            var orderTakeProfitInPrice = executionEvent.GetTakeProfitInPrice(copySymbol.Model, reverse);

            // Append stop loss/take profit to message
            message = $"{message},{(copyStop ? orderStopLossInPrice.GetValueOrDefault() : -1D)}";
            message = $"{message},{(copyTarget ? orderTakeProfitInPrice.GetValueOrDefault() : -1D)}";

            switch (executionEvent.Order.OrderType)
            {
                case ProtoOAOrderType.Stop:
                case ProtoOAOrderType.Limit:
                case ProtoOAOrderType.StopLimit:
                    // Get order entry price
                    var price = executionEvent.Order.GetPrice();

                    // Append pending order's specific details
                    message = $"{message},{price}";
                    if (orderType.Equals("stoplimit", StringComparison.OrdinalIgnoreCase))
                    {
                        // Get order limit price
                        var limitPrice = executionEvent.Order.GetLimitPrice(tradeSide);

                        message = $"{message},{limitPrice}";
                    }
                    else
                    {
                        message += ",";
                    }

                    // Get expiry if available
                    if (executionEvent.Order.HasExpirationTimestamp)
                    {
                        // Get expiry
                        var expiry = executionEvent.Order.GetExpiryTime();
                        if (expiry is not null) // Append expiry to modify message
                            message = $"{message},{expiry:yyyy.MM.dd HH:mm}";
                    }
                    break;
            }

            return message;
        }

        /// <summary>
        /// Get modify order message that can be send to each slave account
        /// </summary>
        /// <param name="order">Order instance</param>
        /// <param name="copyStop">Indicates whether the stop loss should be copied or not</param>
        /// <param name="copyTarget">Indicates whether the take profit should be copied or not</param>
        /// <param name="reverse">Indicated whether the order should be traded to reverse direction or not</param>
        /// <param name="copySymbol">Copy symbol instance</param>
        private string GetModifyOrderMessage(CtraderOrderModel order, bool copyStop, bool copyTarget, bool reverse, CtraderToMt5Symbol copySymbol)
        {
            // Get order stop loss/take profit
            var orderStopLossInPrice = order.GetStopLossInPrice(copySymbol.Model, reverse);
            var orderTakeProfitInPrice = order.GetTakeProfitInPrice(copySymbol.Model, reverse);

            // Get order type
            var orderType = order.GetTypeString(reverse);

            // Get order trade side
            var tradeSide = order.GetTradeSide(reverse);

            // Create modify message
            var message = $"modify,{order.PositionId},{orderType}";

            // Append stop loss/take profit to message
            message = $"{message},{(copyStop ? orderStopLossInPrice.GetValueOrDefault() : -1D)}";
            message = $"{message},{(copyTarget ? orderTakeProfitInPrice.GetValueOrDefault() : -1D)}";

            switch (order.Type)
            {
                case ProtoOAOrderType.Stop:
                case ProtoOAOrderType.Limit:
                case ProtoOAOrderType.StopLimit:
                    // Get order entry price
                    var price = order.Price;

                    // Append pending order's specific details
                    message = $"{message},{price}";
                    if (orderType.Equals("stoplimit", StringComparison.OrdinalIgnoreCase))
                    {
                        // Get order limit price
                        var limitPrice = order.GetLimitPrice(tradeSide);

                        message = $"{message},{limitPrice}";
                    }
                    else
                    {
                        message += ",";
                    }

                    // Get expiry if available
                    if (order.ExpiryTime.HasValue)
                    {
                        // Get expiry
                        var expiry = order.ExpiryTime;

                        message = $"{message},{expiry:yyyy.MM.dd HH:mm}";
                    }
                    break;
            }

            return message;
        }

        /// <summary>
        /// Synchronize open slave account orders
        /// </summary>
        /// <param name="slaveAccount">Slave account instance</param>
        /// <param name="orders">Orders</param>
        private async Task SyncOpenOrders(CtraderToMt5SlaveAccount slaveAccount, MetaTraderOrderModel[] orders)
        {
            // Copy master orders that are missing or differ in slave account orders list
            foreach (var (orderId, order) in _masterAccount.Orders)
            {
                // Skip if the account order's trade side isn't valid
                if (!slaveAccount.IsOrderTradeSideValid(order.TradeSide))
                    continue; // Go to next itteration

                // Skip slave account client if its client isn't received yet
                if (!_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client))
                    continue; // Go to next itteration

                // Check symbol is profile symbol or not
                var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol => iSymbol.SymbolId == order.TradeData.SymbolId && iSymbol.Model != null);
                if (copySymbol is null || !copySymbol.IsSelected)
                    continue; // Go to next itteration

                // Get symbol name
                var symbolName = slaveAccount.GetSymbol(copySymbol.Name);
                if (string.IsNullOrEmpty(symbolName))
                    continue; // Go to next itteration

                // Get symbol
                var symbol = GetSymbol(slaveAccount, symbolName);
                if (symbol is null)
                    continue; // Go to next itteration

                // Get volume in lot
                var masterVolume = await slaveAccount.GetVolumeInLots(order.Volume, _masterAccount, copySymbol.Model, symbol, _accountsService, _server, client);
                if (masterVolume is null)
                    continue; // Go to next itteration

                // Get slave account order
                var slaveOrder = orders.FirstOrDefault(iOrder => iOrder.Comment.Equals($"{orderId}", StringComparison.OrdinalIgnoreCase) ||
                    iOrder.MagicNumber == order.GetIntId());

                // Get order stop loss/take profit
                var orderStopLossInPrice = order.GetStopLossInPrice(copySymbol.Model, slaveAccount.ReverseTrading);
                var orderTakeProfitInPrice = order.GetTakeProfitInPrice(copySymbol.Model, slaveAccount.ReverseTrading);

                if (slaveOrder is not null)
                {
                    if (slaveOrder.Volume == masterVolume && slaveOrder.StopLoss == orderStopLossInPrice &&
                        slaveOrder.TakeProfit == orderTakeProfitInPrice && slaveOrder.ExpiryTime == order.ExpiryTime)
                        continue; // Go to next itteration
                }

                // Get order trade side
                var tradeSide = order.GetTradeSide(slaveAccount.ReverseTrading);

                if (slaveOrder is not null)
                {
                    // Check modification or copy is necessary or not
                    if (slaveOrder.StopLoss != orderStopLossInPrice || slaveOrder.TakeProfit != orderTakeProfitInPrice ||
                        slaveOrder.ExpiryTime != order.ExpiryTime || slaveOrder.StopLimitPrice != order.GetLimitPrice(tradeSide))
                        await ModifyOrder(slaveAccount, order, copySymbol); // Modify order

                    if (masterVolume == slaveOrder.Volume)
                    {
                        continue; // Go to next itteration
                    }
                    else if (masterVolume < slaveOrder.Volume)
                    {
                        // Close slave order volume
                        masterVolume = symbol.NormalizeVolume(slaveOrder.Volume - masterVolume.Value);
                        await CloseOrder(slaveAccount, order.PositionId, order.GetTypeString(slaveAccount.ReverseTrading), masterVolume.Value, copySymbol);

                        continue; // Go to next itteration
                    }
                    else
                    {
                        // Calculate volume change on slave account
                        masterVolume = symbol.NormalizeVolume(masterVolume.Value - slaveOrder.Volume);
                    }
                }

                // Sync is unnecessary
                if (slaveAccount.IgnoreNewTrades)
                    continue; // Go to next itteration

                // Skip if the account order's type isn't in profile valid types
                if (!slaveAccount.IsOrderTypeValid(order.Type) && order.Type != ProtoOAOrderType.StopLossTakeProfit)
                    continue; // Go to next itteration

                // Get order type
                string orderType;
                var slaveOrderType = order.Type;
                if (!order.IsPosition)
                    slaveOrderType = order.GetPendingOrderType(slaveAccount.ReverseTrading);
                orderType = slaveOrderType switch
                {
                    ProtoOAOrderType.Limit => "limit",
                    ProtoOAOrderType.Market => "market",
                    ProtoOAOrderType.MarketRange => "market",
                    ProtoOAOrderType.Stop => "stop",
                    ProtoOAOrderType.StopLimit => "stoplimit",
                    _ => string.Empty,
                };
                if (string.IsNullOrEmpty(orderType))
                    continue; // Go to next itteration

                // Get order trade side string
                var orderTradeSide = tradeSide.ToString().ToLower(CultureInfo.InvariantCulture);

                // Get symbol mapping if this account is using it
                ISymbolMapping mapping = null;
                if (slaveAccount.SymbolMappingType == SymbolMappingType.Manual)
                    mapping = slaveAccount.GetSymbolMapping(copySymbol.Name);

                // Check account is using symbol mappings
                double? stopLoss;
                double? takeProfit;
                if (mapping is not null)
                {
                    stopLoss = mapping.CopyStopLoss ? orderStopLossInPrice : null;
                    takeProfit = mapping.CopyTakeProfit ? orderTakeProfitInPrice : null;
                }
                else
                {
                    stopLoss = orderStopLossInPrice;
                    takeProfit = orderTakeProfitInPrice;
                }

                var slippage = slaveAccount.GetSlippage(copySymbol.Name);
                var createMessage = $"{slaveAccount.AccountNumber},create,{symbol.Name},{orderType},{orderTradeSide},{masterVolume}," +
                    $"{slippage},{stopLoss ?? 0},{takeProfit ?? 0},{order.PositionId}";
                if (!order.IsPosition)
                {
                    // Append pending order's trade details
                    createMessage = $"{createMessage},{order.Price}";
                    if (order.Type == ProtoOAOrderType.StopLimit)
                    {
                        // Get order limit price
                        var limitPrice = order.GetLimitPrice(tradeSide);

                        createMessage = $"{createMessage},{limitPrice}";
                    }
                    else
                    {
                        createMessage += ",";
                    }

                    // Append expiry if available
                    if (order.ExpiryTime.HasValue)
                    {
                        createMessage = $"{createMessage},{order.ExpiryTime:yyyy.MM.dd HH:mm}";
                    }
                }

                // Send message
                await SendMessage(client, createMessage, slaveAccount);
            }
        }

        /// <summary>
        /// Modify an order on slave account
        /// </summary>
        /// <param name="slaveAccount">Slave account instance</param>
        /// <param name="masterOrder">Master order instance</param>
        /// <param name="copySymbol">Copy symbol instance</param>
        private async Task ModifyOrder(CtraderToMt5SlaveAccount slaveAccount, CtraderOrderModel masterOrder, CtraderToMt5Symbol copySymbol)
        {
            // Skip slave account client if its client isn't received yet
            if (!_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var client))
                return; // Stop running the function

            // Get stop and target settings
            var (copyStop, copyTarget) = slaveAccount.GetStopAndTargetSettings(copySymbol.Name);

            // Get modify order message
            var modifyMessage = GetModifyOrderMessage(masterOrder, copyStop, copyTarget, slaveAccount.ReverseTrading, copySymbol);

            // Create message
            var message = $"{slaveAccount.AccountNumber},{modifyMessage}";

            // Send message
            await SendMessage(client, message, slaveAccount);
        }

        /// <summary>
        /// Synchronize closed slave account orders
        /// </summary>
        /// <param name="slaveAccount">Slave account instance</param>
        /// <param name="receivedOrders">Orders</param>
        private async Task SyncClosedOrders(CtraderToMt5SlaveAccount slaveAccount, MetaTraderOrderModel[] receivedOrders)
        {
            // Close slave account orders that are already closed in master orders list
            foreach (var order in receivedOrders)
            {
                // Skip if master account orders contains slave account order by magic number
                if (_masterAccount.Orders.Any(iOrder => iOrder.Key == order.MagicNumber))
                    continue; // Go to next itteration

                // Get master account symbol's name
                var masterSymbolName = slaveAccount.GetSymbol(order.Symbol, slave: false);
                if (string.IsNullOrEmpty(masterSymbolName))
                    continue; // Go to next itteration

                // Get master symbol
                var copySymbol = _profile.RelationalSymbols.FirstOrDefault(iSymbol =>
                    iSymbol.Name.Equals(masterSymbolName, StringComparison.OrdinalIgnoreCase));
                if (copySymbol is null)
                    continue; // Go to next itteration

                // Close slave account order
                await CloseOrder(slaveAccount, order.MagicNumber, order.Type.GetString(slaveAccount.ReverseTrading), order.Volume, copySymbol);
            }
        }
        #endregion

        #region Private (Timers)

        /// <summary>
        /// Slave accounts minimum equity checker timer execution handler
        /// </summary>
        private async void MinEquityCheckerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!IsRunning)
                return; // Stop runing the function

            try
            {
                // Check profile slave accounts
                foreach (var slaveAccount in _slaveAccounts)
                {
                    // Check min equity has defined or not, or has been reached already
                    if (slaveAccount.MinEquity == 0 || slaveAccount.IsMinEquityReached)
                        continue; // Go to next itteration

                    // Skip slave account if its client isn't received yet
                    if (!_slaveAccountClients.TryGetValue(slaveAccount.AccountNumber, out var accountClient))
                        continue; // Go to next itteration

                    // Get slave account balance and equity
                    await slaveAccount.UpdateBalanceAndEquity(_server, accountClient);

                    // Check equity is lower or equal to min equity
                    if (slaveAccount.Equity <= slaveAccount.MinEquity)
                    {
                        slaveAccount.IsMinEquityReached = true;

                        // Send close all request
                        await SendMessage(accountClient, "0,close_all", slaveAccount);

                        // Show error message
                        var builder = new StringBuilder();
                        builder.AppendLine("A slave account minimum equity loss has been reached and all of its open positions/orders has been closed");
                        builder.AppendLine($"Slave Account #: {slaveAccount.AccountNumber}");
                        builder.AppendLine($"Slave Account Broker: {slaveAccount.Broker}");
                        builder.AppendLine("The profile will not execute any trading operation on effected account unless you restart the profile");
                        OnError?.Invoke(this, builder.ToString());
                    }
                }
            }
            finally
            {
                if (IsRunning)
                {
                    // Start timer again as long as profile is running
                    (sender as Timer)?.Start();
                }
            }
        }

        #endregion
    }
}
