/*
 * Bindable record for one pending order, typed with the API's order status, type, trigger and
 * time-in-force enums. Every property setter goes through SetProperty, so bound views follow each
 * change. Identity is Id alone: Equals, GetHashCode and both operators ignore every other field,
 * so a refreshed copy of the same order compares equal to the old one.
 */
using System;
using System.Collections.Generic;
using MvvmTools.Utility;
using OpenAPI.Models;
using ProtoOAOrderStatus = OpenAPI.Net.ProtoOAOrderStatus;
using ProtoOAOrderType = OpenAPI.Net.ProtoOAOrderType;
using ProtoOATimeInForce = OpenAPI.Net.ProtoOATimeInForce;
using ProtoOAOrderTriggerMethod = OpenAPI.Net.ProtoOAOrderTriggerMethod;
using ProtoOATradeData = OpenAPI.Net.ProtoOATradeData;

namespace melveVik.CtraderAccountsModule.Models
{
    public class PendingOrderModel : Bindable, IEquatable<PendingOrderModel>
    {
        private long _id;
        /// <summary>
        /// Sole identity key; changing it while the order sits in a hash set or dictionary leaves
        /// it under the wrong hash.
        /// </summary>
        public long Id { set => SetProperty(ref _id, value); get => _id; }

        private SymbolModel _symbol;
        public SymbolModel Symbol { set => SetProperty(ref _symbol, value); get => _symbol; }

        private long _executedVolume;
        public long ExecutedVolume { set => SetProperty(ref _executedVolume, value); get => _executedVolume; }

        private double _executionPrice;
        public double ExecutionPrice { set => SetProperty(ref _executionPrice, value); get => _executionPrice; }

        private decimal _volumeInLots;
        public decimal VolumeInLots { set => SetProperty(ref _volumeInLots, value); get => _volumeInLots; }

        private DateTimeOffset? _expirationTime;
        /// <summary>
        /// Nullable, like RelativeStopLoss, RelativeTakeProfit, StopLoss and TakeProfit, so null is
        /// a value distinct from zero.
        /// </summary>
        public DateTimeOffset? ExpirationTime { set => SetProperty(ref _expirationTime, value); get => _expirationTime; }

        private bool _isStopOut;
        public bool IsStopOut { set => SetProperty(ref _isStopOut, value); get => _isStopOut; }

        private double _limitPrice;
        public double LimitPrice { set => SetProperty(ref _limitPrice, value); get => _limitPrice; }

        private ProtoOAOrderStatus _status;
        public ProtoOAOrderStatus Status { set => SetProperty(ref _status, value); get => _status; }

        private ProtoOAOrderType _type;
        public ProtoOAOrderType Type { set => SetProperty(ref _type, value); get => _type; }

        private long _positionId;
        public long PositionId { set => SetProperty(ref _positionId, value); get => _positionId; }

        private long? _relativeStopLoss;
        public long? RelativeStopLoss { set => SetProperty(ref _relativeStopLoss, value); get => _relativeStopLoss; }

        private long? _relativeTakeProfit;
        public long? RelativeTakeProfit { set => SetProperty(ref _relativeTakeProfit, value); get => _relativeTakeProfit; }

        private long _slippageInPoints;
        public long SlippageInPoints { set => SetProperty(ref _slippageInPoints, value); get => _slippageInPoints; }

        private double _stopPrice;
        public double StopPrice { set => SetProperty(ref _stopPrice, value); get => _stopPrice; }

        private double _price;
        public double Price { set => SetProperty(ref _price, value); get => _price; }

        private double? _stopLoss;
        public double? StopLoss { set => SetProperty(ref _stopLoss, value); get => _stopLoss; }

        private double? _takeProfit;
        public double? TakeProfit { set => SetProperty(ref _takeProfit, value); get => _takeProfit; }

        private ProtoOAOrderTriggerMethod _stopTriggerMethod;
        public ProtoOAOrderTriggerMethod StopTriggerMethod { set => SetProperty(ref _stopTriggerMethod, value); get => _stopTriggerMethod; }

        private ProtoOATimeInForce _timeInForce;
        public ProtoOATimeInForce TimeInForce { set => SetProperty(ref _timeInForce, value); get => _timeInForce; }

        private ProtoOATradeData _tradeData;
        public ProtoOATradeData TradeData { set => SetProperty(ref _tradeData, value); get => _tradeData; }

        private bool _trailingStopLoss;
        public bool TrailingStopLoss { set => SetProperty(ref _trailingStopLoss, value); get => _trailingStopLoss; }

        private DateTimeOffset _lastUpdateTime;
        public DateTimeOffset LastUpdateTime { set => SetProperty(ref _lastUpdateTime, value); get => _lastUpdateTime; }

        /// <summary>
        /// Copies every value but Id from a refreshed copy, so the bound instance stays in place.
        /// </summary>
        public void Update(PendingOrderModel other)
        {
            Symbol = other.Symbol;
            ExecutedVolume = other.ExecutedVolume;
            ExecutionPrice = other.ExecutionPrice;
            VolumeInLots = other.VolumeInLots;
            ExpirationTime = other.ExpirationTime;
            IsStopOut = other.IsStopOut;
            LimitPrice = other.LimitPrice;
            Status = other.Status;
            Type = other.Type;
            PositionId = other.PositionId;
            RelativeStopLoss = other.RelativeStopLoss;
            RelativeTakeProfit = other.RelativeTakeProfit;
            SlippageInPoints = other.SlippageInPoints;
            StopPrice = other.StopPrice;
            Price = other.Price;
            StopLoss = other.StopLoss;
            TakeProfit = other.TakeProfit;
            StopTriggerMethod = other.StopTriggerMethod;
            TimeInForce = other.TimeInForce;
            TradeData = other.TradeData;
            TrailingStopLoss = other.TrailingStopLoss;
            LastUpdateTime = other.LastUpdateTime;
        }

        public override bool Equals(object obj)
        {
            // The as cast yields null for other types and for null, which the typed overload turns
            // into false.
            return Equals(obj as PendingOrderModel);
        }

        public bool Equals(PendingOrderModel other)
        {
            // other != null goes through the != operator, which resolves through EqualityComparer
            // without reaching this method again.
            return other != null && Id == other.Id;
        }

        public override int GetHashCode()
        {
            // long.GetHashCode folds the two 32-bit halves with XOR, so Id 7 gives 2108858631. The
            // sum wraps in the default unchecked context, so Id 100000000 gives -2086108672.
            return 2108858624 + Id.GetHashCode();
        }

        public static bool operator ==(PendingOrderModel left, PendingOrderModel right)
        {
            // EqualityComparer.Default treats two nulls as equal and a null and an order as
            // unequal; otherwise it calls Equals(PendingOrderModel).
            return EqualityComparer<PendingOrderModel>.Default.Equals(left, right);
        }

        public static bool operator !=(PendingOrderModel left, PendingOrderModel right)
        {
            return !(left == right);
        }
    }
}
