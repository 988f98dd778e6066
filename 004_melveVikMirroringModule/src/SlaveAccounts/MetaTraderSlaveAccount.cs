/*
 * Adds MetaTrader account identity and two request/reply queries to a terminal connected over TCP.
 * Both queries follow the same steps: attach a local handler to the server's message event, send a
 * comma-separated text command, poll a captured flag every 500 ms for up to five seconds, then
 * detach the handler in finally. A reply is recognised by a keyword followed by CRLF at its start.
 * Its values are then comma-split and parsed with invariant culture.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Tasks;
using melveVik.MirroringModule.Helpers;
using melveVik.MirroringModule.Models;
using Prism.Mvvm;

#nullable disable

namespace melveVik.MirroringModule.SlaveAccounts
{
    public abstract class MetaTraderSlaveAccount : SlaveAccountBase
    {
        private long _accountNumber;
        private string _broker;
        private int _maxSlippage = 5;

        public long AccountNumber
        {
            get => _accountNumber;
            set => SetProperty(ref _accountNumber, value);
        }

        public string Broker
        {
            get => _broker;
            set => SetProperty(ref _broker, value);
        }

        public int MaxSlippage
        {
            get => _maxSlippage;
            set => SetProperty(ref _maxSlippage, value);
        }

        public ConcurrentDictionary<long, MetaTraderOrderModel> Orders { get; set; }

        /// <summary>
        /// Overwrites Balance and Equity with the terminal's reply. When the client is not
        /// connected, or when no reply arrives within five seconds, it returns before that
        /// assignment, so both keep their old values.
        /// </summary>
        public async Task UpdateBalanceAndEquity(MetaTraderAccountServer mt4AccountServer, TcpClient accountClient)
        {
            (decimal balance, decimal equity, bool isResponseReceived) value = default;
            value.isResponseReceived = false;

            // The local function captures the tuple, so its writes from the event thread are seen
            // by the polling loop below. It ignores which server or client raised the event.
            void MessageReceived(MetaTraderAccountServer server, TcpClient client, string message)
            {
                if (string.IsNullOrEmpty(message) || !message.StartsWith("balance_equity" + "\r\n", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Example: "balance_equity\r\n1000.50,980.25" leaves "1000.50,980.25", giving
                // balance 1000.50 and equity 980.25. A value that fails to parse stays zero.
                message = message
                    .Replace("\r\n", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("balance_equity", string.Empty, StringComparison.OrdinalIgnoreCase);

                var values = message.Split(',');
                if (values.Length > 0)
                {
                    decimal.TryParse(values[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value.balance);
                }

                if (values.Length > 1)
                {
                    decimal.TryParse(values[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value.equity);
                }

                value.isResponseReceived = true;
            }

            // The handler is attached before the command is sent, so a fast reply is not missed.
            mt4AccountServer.OnMessageReceivedEvent += MessageReceived;

            try
            {
                // Send message to trader client...
                if (!accountClient.Connected)
                {
                    return;
                }

                await mt4AccountServer.SendMessage(accountClient, "0,balance_equity");

                var waitStartTime = DateTimeOffset.Now;

                // Wait during receiving message from trader client...
                while (!value.isResponseReceived && (DateTimeOffset.Now - waitStartTime) < TimeSpan.FromSeconds(5))
                {
                    await Task.Delay(500);
                }
            }
            finally
            {
                // Detaching in finally also covers the early return and any exception from
                // SendMessage.
                mt4AccountServer.OnMessageReceivedEvent -= MessageReceived;
            }

            if (!value.isResponseReceived)
            {
                return;
            }

            Equity = value.equity;
            Balance = value.balance;
        }

        /// <summary>
        /// Asks the terminal for the volume of one position. It returns null when the client is
        /// disconnected, when no matching reply arrives within five seconds, or when the volume
        /// text does not parse.
        /// </summary>
        public async Task<decimal?> GetOrderVolumeInLots(long positionId, int orderId, MetaTraderAccountServer mt4AccountServer, TcpClient accountClient)
        {
            if (mt4AccountServer is null)
            {
                throw new ArgumentNullException(nameof(mt4AccountServer));
            }

            if (accountClient is null)
            {
                throw new ArgumentNullException(nameof(accountClient));
            }
        
            (decimal? orderVolume, bool isResponseReceived) value = default;
            value.isResponseReceived = false;
            
            void MessageReceived(MetaTraderAccountServer server, TcpClient client, string message)
            {
                if (string.IsNullOrEmpty(message) || !message.StartsWith("order_volume" + "\r\n", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                message = message
                    .Replace("\r\n", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("order_volume", string.Empty, StringComparison.OrdinalIgnoreCase);

                var values = message.Split(',');
                // Replies for other positions, or with other than exactly two fields, are ignored
                // and waiting continues. Example: for positionId 42, "order_volume\r\n42,0.10"
                // gives 0.10.
                if (values.Length != 2 || !long.TryParse(values[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var receivedPositionId) || receivedPositionId != positionId)
                {
                    return;
                }

                if (decimal.TryParse(values[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var orderVolume))
                {
                    value.orderVolume = orderVolume;
                }

                // A matching reply with an unparsable volume still ends the wait, leaving
                // orderVolume null.
                value.isResponseReceived = true;
            }

            mt4AccountServer.OnMessageReceivedEvent += MessageReceived;

            try
            {
                // Send message to trader client...
                if (!accountClient.Connected)
                {
                    return null;
                }

                await mt4AccountServer.SendMessage(accountClient, $"0,order_volume,{orderId},{positionId}");

                var waitStartTime = DateTimeOffset.Now;

                // Wait during receiving message from trader client...
                while (!value.isResponseReceived && (DateTimeOffset.Now - waitStartTime) < TimeSpan.FromSeconds(5))
                {
                    await Task.Delay(500);
                }
            }
            finally
            {
                mt4AccountServer.OnMessageReceivedEvent -= MessageReceived;
            }

            return value.orderVolume;
        }
    }
}
