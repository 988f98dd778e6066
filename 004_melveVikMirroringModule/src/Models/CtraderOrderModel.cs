/*
 * Unifies cTrader Open API orders, pending orders, positions and market orders into one mutable
 * record, so mirroring code can read any of them the same way. Each constructor copies the shared
 * trade fields. It sets stop loss and take profit only when the source marks them present, leaving
 * those nullable properties null otherwise. The position and market order constructors also derive
 * relative distances from absolute prices through the symbol model. The Get helpers then produce
 * values for a copied order, optionally reversed: side flipped, limit and stop swapped, and stop
 * loss and take profit exchanged.
 */
using melveVik.CtraderAccountsModule.Extensions;
using melveVik.CtraderAccountsModule.Models;
using OpenAPI.Models;

namespace melveVik.MirroringModule.Models;

/// <summary>
///     This is an order or position from the cTrader Open API point of view,
///     we have merged them 
///     to ease mirroring,
///     since they have many common properties,
///     and we don't need to know
///     about differences in our implementation
/// </summary>
public class CtraderOrderModel
{
    /// <summary>
    /// Optional protobuf fields are copied only when their Has flag is set, so a missing trigger
    /// method, relative distance, stop loss or take profit stays null instead of becoming zero.
    /// OrderId and PositionId both come from the order, and IsPosition stays false.
    /// </summary>
    public CtraderOrderModel(ProtoOAOrder order)
    {
        ExpiryTime = order.GetExpiryTime();
        GuaranteedStopLoss = order.TradeData.GuaranteedStopLoss;
        OrderId = order.OrderId;
        PositionId = order.PositionId;
        Price = order.GetPrice();
        SymbolId = order.TradeData.SymbolId;
        TradeSide = order.TradeData.TradeSide;
        TrailingStopLoss = order.TrailingStopLoss;
        Type = order.OrderType;
        BaseSlippagePrice = order.BaseSlippagePrice;
        SlippageInPoints = order.SlippageInPoints;
        Status = order.OrderStatus;
        TimeInForce = order.TimeInForce;
        TradeData = order.TradeData;
        Volume = order.TradeData.Volume;

        if (order.HasStopTriggerMethod) StopTriggerMethod = order.StopTriggerMethod;
        if (order.HasRelativeStopLoss) RelativeStopLoss = order.RelativeStopLoss;
        if (order.HasRelativeTakeProfit) RelativeTakeProfit = order.RelativeTakeProfit;

        if (order.HasStopLoss) StopLossInPrice = order.StopLoss;
        if (order.HasTakeProfit) TakeProfitInPrice = order.TakeProfit;
    }

    /// <summary>
    /// Expiry, stop loss and take profit follow the order's enable switches. When a switch is off,
    /// the related properties stay null, and TrailingStopLoss is set only together with the stop
    /// loss.
    /// </summary>
    public CtraderOrderModel(PendingOrder order)
    {
        ExpiryTime = order.IsExpiryEnabled ? order.ExpiryTime : null;
        GuaranteedStopLoss = order.TradeData.GuaranteedStopLoss;
        OrderId = order.Id;
        PositionId = order.PositionId;
        Price = order.Price;
        SymbolId = order.TradeData.SymbolId;
        TradeSide = order.TradeData.TradeSide;
        Type = order.ProtoType;
        BaseSlippagePrice = order.BaseSlippagePrice;
        SlippageInPoints = order.SlippageInPoints;
        Status = order.Status;
        TimeInForce = order.TimeInForce;
        TradeData = order.TradeData;
        Volume = order.TradeData.Volume;

        if (order.HasStopTriggerMethod) StopTriggerMethod = order.StopTriggerMethod;

        if (order.IsStopLossEnabled)
        {
            RelativeStopLoss = order.RelativeStopLoss;
            StopLossInPrice = order.StopLossInPrice;
            TrailingStopLoss = order.IsTrailingStopLossEnabled;
        }

        if (order.IsTakeProfitEnabled)
        {
            RelativeTakeProfit = order.RelativeTakeProfit;
            TakeProfitInPrice = order.TakeProfitInPrice;
        }
    }

    /// <summary>
    /// Wraps an open position: OrderId stays 0, Type is fixed to Market and IsPosition is set. Only
    /// absolute stop prices are read from the position, so relative distances come from the gap to
    /// the entry price. For example, Price 1.1050 and stop loss 1.1000 pass 0.0050 to ToRelative.
    /// </summary>
    public CtraderOrderModel(ProtoOAPosition position, SymbolModel symbolModel)
    {
        GuaranteedStopLoss = position.TradeData.GuaranteedStopLoss;
        PositionId = position.PositionId;
        Price = position.Price;
        SymbolId = position.TradeData.SymbolId;
        TradeSide = position.TradeData.TradeSide;
        Type = ProtoOAOrderType.Market;
        TradeData = position.TradeData;
        Volume = position.TradeData.Volume;

        if (position.HasStopLossTriggerMethod) StopLossTriggerMethod = position.StopLossTriggerMethod;

        if (position.HasStopLoss)
        {
            StopLossInPrice = position.StopLoss;
            RelativeStopLoss = symbolModel.ToRelative(Math.Abs(Price - StopLossInPrice.Value));
        }

        if (position.HasTakeProfit)
        {
            TakeProfitInPrice = position.TakeProfit;
            RelativeTakeProfit = symbolModel.ToRelative(Math.Abs(Price - TakeProfitInPrice.Value));
        }

        IsPosition = true;
    }

    /// <summary>
    /// Same mapping as the position constructor, taking the market order's Id as PositionId.
    /// StopLossTriggerMethod is copied even when the stop loss is disabled.
    /// </summary>
    public CtraderOrderModel(MarketOrder marketOrder, SymbolModel symbolModel)
    {
        GuaranteedStopLoss = marketOrder.TradeData.GuaranteedStopLoss;
        PositionId = marketOrder.Id;
        Price = marketOrder.Price;
        SymbolId = marketOrder.TradeData.SymbolId;
        TradeSide = marketOrder.TradeData.TradeSide;
        Type = ProtoOAOrderType.Market;
        TradeData = marketOrder.TradeData;
        Volume = marketOrder.TradeData.Volume;

        StopLossTriggerMethod = marketOrder.StopTriggerMethod;

        if (marketOrder.IsStopLossEnabled)
        {
            StopLossInPrice = marketOrder.StopLossInPrice;
            RelativeStopLoss = symbolModel.ToRelative(Math.Abs(Price - StopLossInPrice.Value));
        }

        if (marketOrder.IsTakeProfitEnabled)
        {
            TakeProfitInPrice = marketOrder.TakeProfitInPrice;
            RelativeTakeProfit = symbolModel.ToRelative(Math.Abs(Price - TakeProfitInPrice.Value));
        }

        IsPosition = true;
    }

    /// <summary>
    /// True only for objects built by the position or market order constructors.
    /// </summary>
    public bool IsPosition { get; set; }

    public long OrderId { get; set; }

    public long PositionId { get; set; }

    public long SymbolId { get; set; }

    public ProtoOAOrderType Type { get; set; }

    public long Volume { get; set; }

    public double? StopLossInPrice { get; set; }

    public double? TakeProfitInPrice { get; set; }

    public DateTimeOffset? ExpiryTime { get; set; }

    public double Price { get; set; }

    public bool? GuaranteedStopLoss { get; set; }

    public bool? TrailingStopLoss { get; set; }

    public ProtoOAOrderTriggerMethod? StopLossTriggerMethod { get; set; }

    public ProtoOATradeSide TradeSide { get; set; }

    public long? RelativeTakeProfit { get; set; }

    public long? RelativeStopLoss { get; set; }

    public ProtoOATradeData TradeData { get; set; }

    public ProtoOATimeInForce TimeInForce { get; set; }

    public ProtoOAOrderTriggerMethod StopTriggerMethod { get; set; }

    public ProtoOAOrderStatus Status { get; set; }

    public long SlippageInPoints { get; set; }

    public double BaseSlippagePrice { get; set; }

    /// <summary>
    ///     Inverses current order type (limit to stop, stop to limit) if reverse is true
    /// </summary>
    public ProtoOAOrderType GetPendingOrderType(bool reverse)
    {
        // Reversal turns Limit into Stop, and both Stop and StopLimit into Limit. Market or any
        // other type throws ArgumentException, so with reverse true this suits pending orders
        // only.
        if (!reverse) return Type;

        switch (Type)
        {
            case ProtoOAOrderType.Limit:
                return ProtoOAOrderType.Stop;

            case ProtoOAOrderType.Stop:
            case ProtoOAOrderType.StopLimit:
                return ProtoOAOrderType.Limit;

            default:
                throw new ArgumentException($"There is no valid opposite order type for {Type}");
        }
    }

    public string GetTypeString(bool reverse)
    {
        // Market and MarketRange give "market" whatever reverse is; types outside the switches
        // give an empty string rather than an error.
        if (Type is ProtoOAOrderType.Market or ProtoOAOrderType.MarketRange) return "market";

        if (reverse)
            return Type switch
            {
                ProtoOAOrderType.Limit => "stop",
                ProtoOAOrderType.Stop => "limit",
                ProtoOAOrderType.StopLimit => "limit",
                _ => string.Empty
            };

        return Type switch
        {
            ProtoOAOrderType.Limit => "limit",
            ProtoOAOrderType.Stop => "stop",
            ProtoOAOrderType.StopLimit => "stoplimit",
            _ => string.Empty
        };
    }

    public ProtoOATradeSide GetTradeSide(bool reverse)
    {
        if (reverse)
            return TradeSide == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;

        return TradeSide;
    }

    public double GetLimitPrice(ProtoOATradeSide tradeSide)
    {
        // Slippage points are divided by 100000 and moved away from Price on the given side. For
        // example, 50 points with Price 1.2000 gives 1.1995 for Buy and 1.2005 for Sell.
        var slip = SlippageInPoints / 100_000.0;
        return tradeSide == ProtoOATradeSide.Buy
            ? Price - slip
            : Price + slip;
    }

    /// <summary>
    /// On reverse, the opposite side's stop loss sits at the original take profit distance, so the
    /// two relative values swap; null stays null.
    /// </summary>
    public long? GetRelativeStopLoss(bool reverse)
    {
        if (!reverse) return RelativeStopLoss;

        return RelativeTakeProfit;
    }

    public long? GetRelativeTakeProfit(bool reverse)
    {
        if (!reverse) return RelativeTakeProfit;

        return RelativeStopLoss;
    }

    /// <summary>
    /// An absolute take profit wins. Otherwise it is rebuilt from the relative points, added to
    /// Price for Buy and subtracted for Sell, then rounded to symbol.Digits. Returns null when
    /// neither value is set or the order is a StopLossTakeProfit order.
    /// </summary>
    public double? GetTakeProfitInPrice(SymbolModel symbol)
    {
        if (TakeProfitInPrice != null)
            return TakeProfitInPrice.Value;

        if (RelativeTakeProfit == null || Type == ProtoOAOrderType.StopLossTakeProfit)
            return null;

        if (TradeData.TradeSide == ProtoOATradeSide.Buy)
            return Math.Round(symbol.AddPointsToPrice(Price, RelativeTakeProfit.Value), symbol.Digits);

        return Math.Round(symbol.AddPointsToPrice(Price, -RelativeTakeProfit.Value), symbol.Digits);
    }

    /// <summary>
    /// Mirror of GetTakeProfitInPrice: relative points are subtracted for Buy and added for Sell,
    /// with the same null cases.
    /// </summary>
    public double? GetStopLossInPrice(SymbolModel symbol)
    {
        if (StopLossInPrice != null)
            return StopLossInPrice.Value;

        if (RelativeStopLoss == null || Type == ProtoOAOrderType.StopLossTakeProfit)
            return null;

        if (TradeData.TradeSide == ProtoOATradeSide.Buy)
            return Math.Round(symbol.AddPointsToPrice(Price, -RelativeStopLoss.Value), symbol.Digits);

        return Math.Round(symbol.AddPointsToPrice(Price, RelativeStopLoss.Value), symbol.Digits);
    }

    /// <summary>
    /// With reverse, the copy's stop loss is the original's take profit price; the overload below
    /// swaps the other way.
    /// </summary>
    public double? GetStopLossInPrice(SymbolModel symbol, bool reverse)
    {
        if (!reverse) return GetStopLossInPrice(symbol);

        return GetTakeProfitInPrice(symbol);
    }

    public double? GetTakeProfitInPrice(SymbolModel symbol, bool reverse)
    {
        if (!reverse) return GetTakeProfitInPrice(symbol);

        return GetStopLossInPrice(symbol);
    }

    /// <summary>
    /// Throws when PositionId is 0. Ids up to int.MaxValue, such as 42, convert unchanged, and
    /// larger ones go through LongToInt.ToInt.
    /// </summary>
    public int GetIntId()
    {
        if (PositionId == 0) throw new ArgumentException("The order has no position ID");

        if (PositionId <= int.MaxValue)
            return Convert.ToInt32(PositionId);

        return CtraderAccountsModule.Helpers.LongToInt.ToInt(PositionId);
    }
}
