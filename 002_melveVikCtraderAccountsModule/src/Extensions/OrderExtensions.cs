/*
 * Reads prices, volumes, relative stop and take-profit distances, expiry and IDs from ProtoOAOrder
 * messages, and builds mirrored variants when reverse is true. IsPosition splits market orders
 * from pending ones, and IsPending, GetVolume and GetTypeString build on it. The reverse helpers
 * agree with each other: limit swaps with stop, stop-limit becomes limit, buy swaps with sell, and
 * stop loss swaps with take profit. GetLimitPrice starts from GetPrice and shifts it by the
 * order's slippage.
 */
using melveVik.CtraderAccountsModule.Helpers;
using melveVik.CtraderAccountsModule.Models;

namespace melveVik.CtraderAccountsModule.Extensions;

public static class OrderExtensions
{
    /// <summary>
    ///     Gets the price that is relevant to the order type.
    /// </summary>
    /// <param name="order"></param>
    /// <returns>The price</returns>
    /// <exception cref="ArgumentException"></exception>
    public static double GetPrice(this ProtoOAOrder order)
    {
        // Any type not listed here, such as StopLossTakeProfit, throws, so callers may pass only
        // market, limit, stop or stop-limit orders.
        switch (order.OrderType)
        {
            case ProtoOAOrderType.Market:
            case ProtoOAOrderType.MarketRange:
                return order.ExecutionPrice;
            case ProtoOAOrderType.Limit:
                return order.LimitPrice;
            case ProtoOAOrderType.Stop:
            case ProtoOAOrderType.StopLimit:
                return order.StopPrice;
            default:
                throw new ArgumentException($"Unknown order type: {order.OrderType}");
        }
    }

    /// <summary>
    ///     Gets the Price for a limit or stop limit order based on the provided TradeSide. The Limit Price contains the actual
    ///     executed price or order price without slippage.
    /// </summary>
    /// <param name="order">The order</param>
    /// <param name="tradeSide">The trade side</param>
    /// <returns>The price with slippage depending on the trade side</returns>
    public static double GetLimitPrice(this ProtoOAOrder order, ProtoOATradeSide tradeSide)
    {
        var price = order.GetPrice();
        // Slippage in points becomes a price offset at 0.00001 per point, and any side other than
        // Buy adds it. For example, 25 points gives 0.00025, so a Buy at 1.23450 returns 1.23425.
        var slippage = order.SlippageInPoints / 100_000d;

        // Increase by slippage for sell (executionPrice + slippage)
        if (tradeSide != ProtoOATradeSide.Buy)
        {
            return price + slippage;
        }

        // Decrease by slippage for buy (executionPrice - slippage)
        return price - slippage;
    }

    public static long? GetRelativeStopLoss(this ProtoOAOrder order)
    {
        // The presence check stops an unset field from reading as its default value, so callers
        // get null rather than a zero distance.
        if (order.HasRelativeStopLoss)
        {
            return order.RelativeStopLoss;
        }

        return null;
    }

    public static long? GetRelativeTakeProfit(this ProtoOAOrder order)
    {
        if (order.HasRelativeTakeProfit)
        {
            return order.RelativeTakeProfit;
        }

        return null;
    }

    /// <summary>
    ///     Gets the expiry time for pending orders. Returns null if there is no expiry time which will be the case for most of
    ///     the pending orders.
    /// </summary>
    /// <param name="order">The order</param>
    /// <returns>The expiry time or null if there is no expiry for this order</returns>
    public static DateTimeOffset? GetExpiryTime(this ProtoOAOrder order)
    {
        // The timestamp is read as milliseconds since the Unix epoch, which gives a value with
        // zero offset.
        if (order.HasExpirationTimestamp)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(order.ExpirationTimestamp);
        }

        return null;
    }

    public static long GetVolume(this ProtoOAOrder order)
    {
        // Market orders report the filled amount, while pending orders report the requested
        // TradeData volume.
        if (order.IsPosition())
        {
            return order.ExecutedVolume;
        }

        return order.TradeData.Volume;
    }

    public static decimal GetVolumeInLots(this ProtoOAOrder order, SymbolModel symbol)
    {
        // The volume comes from GetVolume, so market orders convert their executed volume and
        // pending orders their requested volume, scaled by the symbol's LotSizeInCents.
        return VolumeConverter.UnitsMonetaryToLots(order.GetVolume(), symbol.LotSizeInCents);
    }

    public static bool IsPosition(this ProtoOAOrder order)
    {
        return order.OrderType == ProtoOAOrderType.Market || order.OrderType == ProtoOAOrderType.MarketRange;
    }

    public static bool IsPending(this ProtoOAOrder order)
    {
        var isPosition = order.IsPosition();

        // Only the filled status is excluded, so a limit, stop or stop-limit order counts as
        // pending under any other status; stop-loss/take-profit and market orders never count as
        // pending.
        var isPending = order.OrderStatus != ProtoOAOrderStatus.OrderStatusFilled;
        isPending = isPending && order.OrderType != ProtoOAOrderType.StopLossTakeProfit;
        isPending = isPending && !isPosition;

        return isPending;
    }

    public static string GetTypeString(this ProtoOAOrder order, bool reverse)
    {
        // Everything not pending, including filled limit orders and stop-loss/take-profit orders,
        // is labelled market.
        if (!order.IsPending())
        {
            return "market";
        }

        if (reverse)
        {
            // This mapping mirrors GetPendingOrderType, but types it does not list give an empty
            // string here instead of throwing.
            return order.OrderType switch
            {
                ProtoOAOrderType.Limit => "stop",
                ProtoOAOrderType.Stop => "limit",
                ProtoOAOrderType.StopLimit => "limit",
                _ => string.Empty
            };
        }

        return order.OrderType switch
        {
            ProtoOAOrderType.Limit => "limit",
            ProtoOAOrderType.Stop => "stop",
            ProtoOAOrderType.StopLimit => "stoplimit",
            _ => string.Empty
        };
    }

    public static int GetIntId(this ProtoOAOrder order)
    {
        if (!order.HasPositionId)
        {
            throw new ArgumentException("The provided order has no position ID");
        }

        // IDs up to int.MaxValue convert directly, so 123 returns 123; larger IDs go through
        // LongToInt.ToInt.
        if (order.PositionId <= int.MaxValue)
        {
            return Convert.ToInt32(order.PositionId);
        }

        return LongToInt.ToInt(order.PositionId);
    }

    public static ProtoOATradeSide GetTradeSide(this ProtoOAOrder order, bool reverse)
    {
        if (reverse)
        {
            // Any side other than Buy flips to Buy.
            return order.TradeData.TradeSide == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
        }

        return order.TradeData.TradeSide;
    }

    public static ProtoOAOrderType GetPendingOrderType(this ProtoOAOrder order, bool reverse)
    {
        if (!reverse)
        {
            return order.OrderType;
        }

        // Stop-limit collapses to a plain limit, matching the "limit" string that GetTypeString
        // returns; market and other types throw.
        return order.OrderType switch
        {
            ProtoOAOrderType.Limit => ProtoOAOrderType.Stop,
            ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit => ProtoOAOrderType.Limit,
            _ => throw new ArgumentException($"There is no valid opposite order type for {order.OrderType}")
        };
    }

    public static long? GetRelativeStopLoss(this ProtoOAOrder order, bool reverse)
    {
        // Reversing swaps the two distances, so the original take profit comes back as the stop
        // loss; GetRelativeTakeProfit with reverse is its mirror, and both return null when the
        // source field is absent.
        return !reverse ? order.GetRelativeStopLoss() : order.GetRelativeTakeProfit();
    }

    public static long? GetRelativeTakeProfit(this ProtoOAOrder order, bool reverse)
    {
        return !reverse ? order.GetRelativeTakeProfit() : order.GetRelativeStopLoss();
    }
}
