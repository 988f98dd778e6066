/*
 * Stand-in for the Open API service library's market order (open position) model, read from the
 * position the server reports.
 */
using OpenAPI.Net;

namespace OpenAPI.Models
{
    public class MarketOrder
    {
        private readonly ProtoOAPosition _position;

        public MarketOrder(ProtoOAPosition position)
        {
            _position = position;
        }

        public long Id => _position.PositionId;

        public double Price => _position.Price;

        public ProtoOATradeData TradeData => _position.TradeData;

        public ProtoOAOrderTriggerMethod StopTriggerMethod => _position.StopLossTriggerMethod;

        public bool IsStopLossEnabled => _position.HasStopLoss;

        public double StopLossInPrice => _position.StopLoss;

        public bool IsTakeProfitEnabled => _position.HasTakeProfit;

        public double TakeProfitInPrice => _position.TakeProfit;

        public bool GuaranteedStopLoss => _position.GuaranteedStopLoss;

        public DateTimeOffset LastUpdateTime => DateTimeOffset.FromUnixTimeMilliseconds(_position.UtcLastUpdateTimestamp);

        public double MarginRate => _position.MarginRate;

        public long MirroringCommission => _position.MirroringCommission;

        public ProtoOAPositionStatus Status => _position.PositionStatus;

        public long Swap => _position.Swap;

        public ulong UsedMargin => _position.UsedMargin;

        public long Commission => _position.Commission;
    }
}
