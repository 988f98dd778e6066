/*
 * Bindable record for one open position, built by PositionFactory from an API market order. Every
 * setter goes through SetProperty, so bound views follow each change, and Update copies a
 * refreshed copy's values onto this instance. Identity is Id (the position id) alone.
 */
using System;
using System.Collections.Generic;
using MvvmTools.Utility;

namespace melveVik.CtraderAccountsModule.Models
{
    /// <summary>
    /// Derives from Bindable, whose SetProperty every setter here uses. Equality and the hash code
    /// rest on Id alone, so a fresh copy of the same position built from a later update counts as
    /// equal to the row already in a list; this is what lets Contains and Id matching in
    /// AccountPositionsViewModel pair old and new rows.
    /// </summary>
    public class PositionModel : Bindable, IEquatable<PositionModel>
    {
        private long _id;
        public long Id { set => SetProperty(ref _id, value); get => _id; }

        private SymbolModel _symbol;
        public SymbolModel Symbol { set => SetProperty(ref _symbol, value); get => _symbol; }

        /// <summary>
        /// Raw trade data from the API. Its Volume is what a close request sends, and its TradeSide
        /// and Label are what the search filter and close-by-side read.
        /// </summary>
        private ProtoOATradeData _tradeData;
        public ProtoOATradeData TradeData { set => SetProperty(ref _tradeData, value); get => _tradeData; }

        private decimal _volumeInLots;
        public decimal VolumeInLots { set => SetProperty(ref _volumeInLots, value); get => _volumeInLots; }

        private double _price;
        public double Price { set => SetProperty(ref _price, value); get => _price; }

        private double? _stopLoss;
        public double? StopLoss { set => SetProperty(ref _stopLoss, value); get => _stopLoss; }

        private double? _takeProfit;
        public double? TakeProfit { set => SetProperty(ref _takeProfit, value); get => _takeProfit; }

        private bool _guaranteedStopLoss;
        public bool GuaranteedStopLoss { set => SetProperty(ref _guaranteedStopLoss, value); get => _guaranteedStopLoss; }

        private ProtoOAOrderTriggerMethod _stopTriggerMethod;
        public ProtoOAOrderTriggerMethod StopTriggerMethod { set => SetProperty(ref _stopTriggerMethod, value); get => _stopTriggerMethod; }

        private ProtoOAPositionStatus _status;
        public ProtoOAPositionStatus Status { set => SetProperty(ref _status, value); get => _status; }

        private long _swap;
        public long Swap { set => SetProperty(ref _swap, value); get => _swap; }

        private long _commission;
        public long Commission { set => SetProperty(ref _commission, value); get => _commission; }

        private long _mirroringCommission;
        public long MirroringCommission { set => SetProperty(ref _mirroringCommission, value); get => _mirroringCommission; }

        private double _marginRate;
        public double MarginRate { set => SetProperty(ref _marginRate, value); get => _marginRate; }

        private long _usedMargin;
        public long UsedMargin { set => SetProperty(ref _usedMargin, value); get => _usedMargin; }

        private DateTimeOffset _lastUpdateTime;
        public DateTimeOffset LastUpdateTime { set => SetProperty(ref _lastUpdateTime, value); get => _lastUpdateTime; }

        /// <summary>
        /// Copies every property except Id from other onto this instance, so a bound row keeps its
        /// identity and selection while showing new values. Callers match by Id first, and other
        /// must not be null. Each assignment goes through SetProperty, so only values that differ
        /// should reach the view.
        /// </summary>
        public void Update(PositionModel other)
        {
            Symbol = other.Symbol;
            TradeData = other.TradeData;
            VolumeInLots = other.VolumeInLots;
            Price = other.Price;
            StopLoss = other.StopLoss;
            TakeProfit = other.TakeProfit;
            GuaranteedStopLoss = other.GuaranteedStopLoss;
            StopTriggerMethod = other.StopTriggerMethod;
            Status = other.Status;
            Swap = other.Swap;
            Commission = other.Commission;
            MirroringCommission = other.MirroringCommission;
            MarginRate = other.MarginRate;
            UsedMargin = other.UsedMargin;
            LastUpdateTime = other.LastUpdateTime;
        }

        /// <summary>
        /// Any object that is not a PositionModel becomes null here, and the typed Equals returns
        /// false for it.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as PositionModel);

        /// <summary>
        /// Uses is not null rather than != null so the overloaded operators below are not invoked.
        /// Two positions with Id 7 but different prices are equal.
        /// </summary>
        public bool Equals(PositionModel other) => other is not null && Id == other.Id;

        /// <summary>
        /// Kept in step with Equals, so hashed collections treat same-Id copies as one key.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();

        /// <summary>
        /// The default comparer handles nulls first: two nulls are equal, one null is not equal,
        /// and otherwise Equals(PositionModel) decides.
        /// </summary>
        public static bool operator ==(PositionModel left, PositionModel right) => EqualityComparer<PositionModel>.Default.Equals(left, right);

        public static bool operator !=(PositionModel left, PositionModel right) => !(left == right);
    }
}
