/*
 * Stand-in for the Open API service library's pending order model, read from the order the server
 * reports. A stop loss or take profit given in one form (absolute or relative, 1/100000 of price)
 * is also offered in the other.
 */
using OpenAPI.Net;

namespace OpenAPI.Models
{
    public class PendingOrder
    {
        private readonly ProtoOAOrder _order;

        public PendingOrder(ProtoOAOrder order)
        {
            _order = order;
        }

        public long Id => _order.OrderId;

        public long PositionId => _order.PositionId;

        public double Price => _order.OrderType == ProtoOAOrderType.Limit ? _order.LimitPrice : _order.StopPrice;

        public ProtoOAOrderType ProtoType => _order.OrderType;

        public ProtoOAOrderStatus Status => _order.OrderStatus;

        public ProtoOATimeInForce TimeInForce => _order.TimeInForce;

        public ProtoOATradeData TradeData => _order.TradeData;

        public long Volume => _order.TradeData.Volume;

        public double BaseSlippagePrice => _order.BaseSlippagePrice;

        public long SlippageInPoints => _order.SlippageInPoints;

        public bool HasStopTriggerMethod => _order.HasStopTriggerMethod;

        public ProtoOAOrderTriggerMethod StopTriggerMethod => _order.StopTriggerMethod;

        public bool IsExpiryEnabled => _order.HasExpirationTimestamp;

        public DateTimeOffset ExpiryTime => DateTimeOffset.FromUnixTimeMilliseconds(_order.ExpirationTimestamp);

        public bool IsStopLossEnabled => _order.HasStopLoss || _order.HasRelativeStopLoss;

        public bool IsTakeProfitEnabled => _order.HasTakeProfit || _order.HasRelativeTakeProfit;

        public bool IsTrailingStopLossEnabled => _order.TrailingStopLoss;

        public long RelativeStopLoss => _order.HasRelativeStopLoss ? _order.RelativeStopLoss : ToRelative(_order.HasStopLoss, _order.StopLoss);

        public long RelativeTakeProfit => _order.HasRelativeTakeProfit ? _order.RelativeTakeProfit : ToRelative(_order.HasTakeProfit, _order.TakeProfit);

        public double StopLossInPrice => _order.HasStopLoss ? _order.StopLoss : FromRelative(_order.HasRelativeStopLoss, -_order.RelativeStopLoss);

        public double TakeProfitInPrice => _order.HasTakeProfit ? _order.TakeProfit : FromRelative(_order.HasRelativeTakeProfit, _order.RelativeTakeProfit);

        public DateTimeOffset LastUpdateTime => DateTimeOffset.FromUnixTimeMilliseconds(_order.UtcLastUpdateTimestamp);

        private long ToRelative(bool isSet, double level) => isSet ? (long)Math.Round(Math.Abs(Price - level) * 100_000) : 0;

        /// <summary>Distance towards profit for a buy; a sell mirrors it.</summary>
        private double FromRelative(bool isSet, long distance)
        {
            if (!isSet) return 0;
            var sign = _order.TradeData.TradeSide == ProtoOATradeSide.Buy ? 1 : -1;
            return Price + sign * distance / 100_000d;
        }
    }
}
