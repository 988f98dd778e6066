/*
 * Stand-in for the Open API service library's trading account model. One instance per account id
 * is kept by TradingAccountsService; its orders and positions are reconciled from the server and
 * then kept current from the execution events of the account's connection.
 */
using OpenAPI.Net;

namespace OpenAPI.Models
{
    /// <summary>
    /// Keeps an account's pending orders and positions in id-keyed maps under one lock: Reconcile
    /// replaces both and marks the account reconciled; Apply stores accepted pending orders and
    /// open positions, drops other pending orders and closed positions, and takes Balance from a
    /// closing deal in hundredths. Getters return wrapped snapshot arrays.
    /// </summary>
    public class Account
    {
        private readonly object _sync = new();
        private Dictionary<long, ProtoOAOrder> _orders = new();
        private Dictionary<long, ProtoOAPosition> _positions = new();

        public long Id { get; internal set; }

        public bool IsLive { get; internal set; }

        public DateTimeOffset RegistrationTime { get; internal set; }

        public decimal Balance { get; internal set; }

        public decimal Equity { get; internal set; }

        public ProtoOATrader Trader { get; internal set; }

        public IReadOnlyList<ProtoOAAsset> Assets { get; internal set; } = Array.Empty<ProtoOAAsset>();

        public ProtoOAAsset DepositAsset { get; internal set; }

        public IReadOnlyList<Symbol> Symbols { get; internal set; } = Array.Empty<Symbol>();

        internal string AccessToken { get; set; }

        internal bool IsAuthorized { get; set; }

        internal bool IsReconciled { get; set; }

        internal bool IsSubscribedToSpots { get; set; }

        public IEnumerable<PendingOrder> GetOrders()
        {
            lock (_sync) return _orders.Values.Select(order => new PendingOrder(order)).ToArray();
        }

        public IEnumerable<MarketOrder> GetPositions()
        {
            lock (_sync) return _positions.Values.Select(position => new MarketOrder(position)).ToArray();
        }

        internal void Reconcile(IEnumerable<ProtoOAOrder> orders, IEnumerable<ProtoOAPosition> positions)
        {
            lock (_sync)
            {
                _orders = orders.ToDictionary(order => order.OrderId);
                _positions = positions.ToDictionary(position => position.PositionId);
                IsReconciled = true;
            }
        }

        internal void Apply(ProtoOAExecutionEvent executionEvent)
        {
            lock (_sync)
            {
                var order = executionEvent.Order;
                if (order != null && order.OrderType is ProtoOAOrderType.Limit or ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit)
                {
                    if (order.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted) _orders[order.OrderId] = order;
                    else _orders.Remove(order.OrderId);
                }

                var position = executionEvent.Position;
                if (position != null && position.PositionStatus == ProtoOAPositionStatus.PositionStatusOpen) _positions[position.PositionId] = position;
                else if (position != null && position.PositionStatus == ProtoOAPositionStatus.PositionStatusClosed) _positions.Remove(position.PositionId);

                if (executionEvent.Deal?.ClosePositionDetail is { } detail) Balance = detail.Balance / 100m;
            }
        }
    }
}
