/*
 * Builds cTrader new-order requests that copy a master order onto a follower account, and creates
 * and checks the labels that tie each copy back to its master. Three GetCreateOrderMessage
 * overloads take a MetaTrader order, a cTrader execution event or a cTrader order model. Each
 * picks the order type, swapping limit and stop when reverse is set, and fills pending prices
 * rounded to the symbol's digits plus any expiry. It then hands stop loss and take profit to
 * SetOrderRequestProtection and sets account, symbol, side, volume, label and comment. MetaTrader
 * copies are labelled with profile name and ticket; cTrader copies with profile name, order id and
 * position id.
 */
using melveVik.CtraderAccountsModule.Extensions;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Factories;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SymbolMappings;
using MetaTraderOrderType = melveVik.MirroringModule.Enums.MetaTraderOrderType;
using SymbolModel = melveVik.CtraderAccountsModule.Models.SymbolModel;

namespace melveVik.MirroringModule.Extensions;

/// <summary>
/// Provides extension methods for profiles.
/// </summary>
public static class ProfileExtensions
{
    /// <summary>
    /// Gets the order creation message for the MT4 order.
    /// </summary>
    /// <param name="profile">The profile.</param>
    /// <param name="order">The MT4 order.</param>
    /// <param name="accountId">The cTrader account ID.</param>
    /// <param name="symbol">The mapped cTrader symbol.</param>
    /// <param name="volume">The order volume.</param>
    /// <param name="reverse">If set to <c>true</c> then gets a reverse order message.</param>
    /// <param name="symbolMapping">The cTrader symbol mapping.</param>
    /// <returns>The order creation message for the cTrader side.</returns>
    /// <exception cref="ArgumentException">Thrown when an unsupported order type is specified.</exception>
    public static ProtoOANewOrderReq GetCreateOrderMessage(this IProfile profile, MetaTraderOrderModel order,
        long accountId, SymbolModel symbol, double volume, bool reverse, CtraderSymbolMapping? symbolMapping = null)
    {
        // OrderType is set first because both the pending-price branch below and
        // SetOrderRequestProtection read message.OrderType to choose between prices and relative
        // distances.
        var message = new ProtoOANewOrderReq { OrderType = GetOrderType(order.Type, reverse) };

        if (order.IsPending)
        {
            // The order's price is rounded to the symbol's digits, for example 1.234567 with 5
            // digits becomes 1.23457. It goes into LimitPrice or StopPrice depending on the mapped
            // type.
            var price = Math.Round(order.Price, symbol.Digits);

            if (message.OrderType == ProtoOAOrderType.Limit)
            {
                message.LimitPrice = price;
            }
            else
            {
                // Both Stop and StopLimit requests carry the order price as their StopPrice.
                message.StopPrice = price;

                if (message.OrderType == ProtoOAOrderType.StopLimit)
                {
                    message.SlippageInPoints = (int)(Math.Round(Math.Abs(order.StopLimitPrice - order.Price), symbol.Digits) * 100000);
                }
            }

            // An expiry is copied only when it is still later than the local clock; a missing or
            // past expiry leaves ExpirationTimestamp unset. The value is sent as Unix
            // milliseconds.
            if (order.ExpiryTime != null && order.ExpiryTime.Value > DateTimeOffset.Now)
                message.ExpirationTimestamp = order.ExpiryTime.Value.ToUnixTimeMilliseconds();
        }

        // This runs after OrderType is set: for Market the MetaTrader levels become relative
        // distances, otherwise rounded prices.
        message.SetOrderRequestProtection(order, reverse, symbol, symbolMapping);
        message.CtidTraderAccountId = accountId;
        message.SymbolId = symbol.Id;
        // ReverseTradeSide is taken when reverse is set, so the copy trades the opposite direction
        // from the master.
        message.TradeSide = reverse ? order.ReverseTradeSide : order.TradeSide;
        // Convert.ToInt64 rounds to the nearest whole number with ties to even, so 1500.5 becomes
        // 1500 and 1501.5 becomes 1502. A value outside the long range throws OverflowException.
        message.Volume = Convert.ToInt64(volume);
        // The label, profile name and ticket joined by '|', is what IsLabelValid later checks
        // through the label factory to link the copy to the master ticket.
        message.Label = GetOrderLabel(profile, order);

        // The comment is the profile name cut to its first 512 characters; a 600-character name
        // keeps characters 0 to 511.
        message.Comment = profile.Name.Length > 512 ? profile.Name[..512] : profile.Name;

        return message;
    }


    /// <summary>
    /// Gets the cTrader order type for an MT4 order type.
    /// </summary>
    /// <param name="mt4OrderType">Type of the MT4 order.</param>
    /// <param name="reverse">If set to <c>true</c> then gets the reverse order type.</param>
    /// <returns>The cTrader order type.</returns>
    private static ProtoOAOrderType GetOrderType(MetaTraderOrderType mt4OrderType, bool reverse)
    {
        // Any MetaTrader type not listed throws ArgumentException, so no request is built for it.
        // Reversed stop-limit orders become plain Limit orders.
        return mt4OrderType switch
        {
            MetaTraderOrderType.BuyMarket or MetaTraderOrderType.SellMarket => ProtoOAOrderType.Market,
            MetaTraderOrderType.BuyLimit or MetaTraderOrderType.SellLimit => reverse
                ? ProtoOAOrderType.Stop
                : ProtoOAOrderType.Limit,
            MetaTraderOrderType.BuyStop or MetaTraderOrderType.SellStop => reverse
                ? ProtoOAOrderType.Limit
                : ProtoOAOrderType.Stop,
            MetaTraderOrderType.BuyStopLimit or MetaTraderOrderType.SellStopLimit => reverse
                ? ProtoOAOrderType.Limit
                : ProtoOAOrderType.StopLimit,
            _ => throw new ArgumentException($"{nameof(mt4OrderType)}")
        };
    }

    /// <summary>
    /// Gets an order's label based on the profile name and the cTrader order and position ids.
    /// </summary>
    /// <param name="profile">The profile.</param>
    /// <param name="orderId">The cTrader order id.</param>
    /// <param name="positionId">The cTrader position id.</param>
    /// <returns>The Label.</returns>
    public static string GetOrderLabel(this IProfile profile, long orderId, long positionId)
    {
        // Example: profile "Alpha", order 12 and position 34 give "Alpha|12|34".
        return $"{profile.Name}|{orderId}|{positionId}";
    }

    /// <summary>
    /// Gets an order's comment based on the profile name and the MT4 id.
    /// </summary>
    /// <param name="profile">The profile.</param>
    /// <param name="order">The MT4 order.</param>
    /// <returns>The order comment.</returns>
    public static string GetOrderLabel(this IProfile profile, MetaTraderOrderModel order)
    {
        // Example: profile "Alpha" and ticket 5001 give "Alpha|5001".
        return $"{profile.Name}|{order.Ticket}";
    }

    /// <summary>
    /// Determines whether an order's comment is valid for the specified profile.
    /// </summary>
    /// <param name="profile">The profile.</param>
    /// <param name="label">The order's comment to validate.</param>
    /// <param name="orderLabelInfo">Extracted order's comment parameters.</param>
    /// <returns><c>true</c> if the comment is valid; otherwise, <c>false</c>.</returns>
    public static bool IsLabelValid(this IProfile profile, string? label, out CtraderOrderLabelModel? orderLabelInfo)
    {
        // A null result from the factory makes the label invalid.
        orderLabelInfo = CtraderOrderLabelModelFactory.GetOrderLabelInfo(label);
        // The name match ignores case, so a label "alpha|5001" belongs to a profile named "Alpha".
        return orderLabelInfo != null &&
               orderLabelInfo.ProfileName.Equals(profile.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates the order creation message for the specified profile with the given order and account details.
    /// </summary>
    /// <param name="profile">The profile.</param>
    /// <param name="executionEvent">The cTrader order</param>
    /// <param name="accountId">The cTrader trader account Id</param>
    /// <param name="symbol">The cTrader symbol</param>
    /// <param name="volume">The volume</param>
    /// <param name="reverse">Specifies whether to create a reverse order message</param>
    /// <returns>The order creation message</returns>
    public static ProtoOANewOrderReq GetCreateOrderMessage(this IProfile profile, ProtoOAExecutionEvent executionEvent,
        long accountId, SymbolModel symbol,
        double volume, bool reverse, CtraderSymbolMapping? symbolMapping = null)
    {
        // Only profiles whose master is cTrader may use this overload; any other profile type
        // throws ArgumentException before anything is built.
        if (profile.Type != ProfileType.CtraderToCtrader && profile.Type != ProfileType.CtraderToMt4)
            throw new ArgumentException($"{nameof(profile)}");

        var message = new ProtoOANewOrderReq();
        switch (executionEvent.Order.OrderType)
        {
            case ProtoOAOrderType.Market:
            case ProtoOAOrderType.MarketRange:
                // Market and MarketRange keep their own type. For MarketRange the base slippage
                // price and slippage points are also copied, so the follower gets the same
                // slippage limits.
                message.OrderType = executionEvent.Order.OrderType;
                if (executionEvent.Order.OrderType == ProtoOAOrderType.MarketRange)
                {
                    message.BaseSlippagePrice = executionEvent.Order.BaseSlippagePrice;
                    message.SlippageInPoints = (int)executionEvent.Order.SlippageInPoints;
                }

                break;
            case ProtoOAOrderType.Limit:
            case ProtoOAOrderType.Stop:
            case ProtoOAOrderType.StopLimit:
                // A Limit, Stop or StopLimit order that has already filled is copied as a Market
                // order, because the follower must open the position now. Otherwise
                // GetPendingOrderType picks the pending type, reversed when asked.
                message.OrderType = executionEvent.Order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled
                    ? ProtoOAOrderType.Market
                    : executionEvent.Order.GetPendingOrderType(reverse);
                // Market copies of filled orders skip prices, trigger method and expiry entirely.
                if (message.OrderType != ProtoOAOrderType.Market)
                {
                    if (message.OrderType == ProtoOAOrderType.StopLimit)
                    {
                        message.SlippageInPoints = (int)executionEvent.Order.SlippageInPoints;
                    }

                    // The price from GetPrice is rounded to the symbol's digits before use.
                    var price = Math.Round(executionEvent.Order.GetPrice(), symbol.Digits);

                    if (message.OrderType == ProtoOAOrderType.Limit)
                    {
                        message.LimitPrice = price;
                    }
                    else
                    {
                        message.StopPrice = price;
                        // Stop and StopLimit copies also take the master's stop trigger method.
                        message.StopTriggerMethod = executionEvent.Order.StopTriggerMethod;
                    }

                    // Unlike the MetaTrader overload, the expiry is passed on without checking
                    // whether it has already passed.
                    var expiryTime = executionEvent.Order.GetExpiryTime();
                    if (expiryTime != null)
                        message.ExpirationTimestamp = expiryTime.Value.ToUnixTimeMilliseconds();
                }

                break;
            default:
                throw new ArgumentException($"The {executionEvent.Order.OrderType} order type is not supported");
        }

        // This must come after the switch, since protection depends on the final OrderType,
        // including a filled pending order turned into Market.
        message.SetOrderRequestProtection(executionEvent, symbol, reverse, symbolMapping);
        message.CtidTraderAccountId = accountId;
        message.SymbolId = symbol.Id;
        message.TradeSide = executionEvent.Order.GetTradeSide(reverse);
        message.Volume = Convert.ToInt64(volume);
        message.Label = GetOrderLabel(profile, executionEvent.Order.OrderId, executionEvent.Position.PositionId);
        // Guaranteed stop loss, time in force and the truncated profile comment are copied the
        // same way in both cTrader overloads.
        message.GuaranteedStopLoss = executionEvent.Order.TradeData.GuaranteedStopLoss;
        message.TimeInForce = executionEvent.Order.TimeInForce;
        message.Comment = profile.Name.Length > 512 ? profile.Name[..512] : profile.Name;
        // The trailing stop is copied only when some stop loss, relative or absolute, was set on
        // the request. That depends on SetOrderRequestProtection having run above and on the
        // mapping's CopyStopLoss setting.
        if (message.HasRelativeStopLoss || message.HasStopLoss)
        {
            message.TrailingStopLoss = executionEvent.Order.TrailingStopLoss;
        }

        return message;
    }


    /// <summary>
    /// Creates the order creation message for the specified profile with the given order and account details.
    /// </summary>
    /// <param name="profile">The profile.</param>
    /// <param name="order">The order</param>
    /// <param name="accountId">The cTrader trader account Id</param>
    /// <param name="symbol">The cTrader symbol</param>
    /// <param name="volume">The volume</param>
    /// <param name="reverse">Specifies whether to create a reverse order message</param>
    /// <returns>The order creation message</returns>
    public static ProtoOANewOrderReq GetCreateOrderMessage(this IProfile profile, CtraderOrderModel order,
        long accountId, SymbolModel symbol,
        double volume, bool reverse, CtraderSymbolMapping? symbolMapping = null)
    {
        // Same rule as the execution-event overload: only profile types whose master is cTrader
        // are accepted.
        if (profile.Type != ProfileType.CtraderToCtrader && profile.Type != ProfileType.CtraderToMt4)
            throw new ArgumentException($"{nameof(profile)}");

        var message = new ProtoOANewOrderReq();
        // Follows the execution-event overload step for step but reads a stored CtraderOrderModel,
        // whose price, position id and trailing stop are plain properties.
        switch (order.Type)
        {
            case ProtoOAOrderType.Market:
            case ProtoOAOrderType.MarketRange:
                message.OrderType = order.Type;
                if (order.Type == ProtoOAOrderType.MarketRange)
                {
                    message.BaseSlippagePrice = order.BaseSlippagePrice;
                    message.SlippageInPoints = (int)order.SlippageInPoints;
                }

                break;
            case ProtoOAOrderType.Limit:
            case ProtoOAOrderType.Stop:
            case ProtoOAOrderType.StopLimit:
                message.OrderType = order.Status == ProtoOAOrderStatus.OrderStatusFilled
                    ? ProtoOAOrderType.Market
                    : order.GetPendingOrderType(reverse);
                if (message.OrderType != ProtoOAOrderType.Market)
                {
                    if (message.OrderType == ProtoOAOrderType.StopLimit)
                    {
                        message.SlippageInPoints = (int)order.SlippageInPoints;
                    }

                    var price = Math.Round(order.Price, symbol.Digits);

                    if (message.OrderType == ProtoOAOrderType.Limit)
                    {
                        message.LimitPrice = price;
                    }
                    else
                    {
                        message.StopPrice = price;
                        message.StopTriggerMethod = order.StopTriggerMethod;
                    }

                    // Any expiry present is copied, whether or not it is still in the future.
                    if (order.ExpiryTime.HasValue)
                        message.ExpirationTimestamp = order.ExpiryTime.Value.ToUnixTimeMilliseconds();
                }

                break;
            default:
                throw new ArgumentException($"The {order.Type} order type is not supported");
        }

        message.SetOrderRequestProtection(order, symbol, reverse, symbolMapping);
        message.CtidTraderAccountId = accountId;
        message.SymbolId = symbol.Id;
        message.TradeSide = order.GetTradeSide(reverse);
        message.Volume = Convert.ToInt64(volume);
        message.Label = GetOrderLabel(profile, order.OrderId, order.PositionId);
        message.GuaranteedStopLoss = order.TradeData.GuaranteedStopLoss;
        message.TimeInForce = order.TimeInForce;
        message.Comment = profile.Name.Length > 512 ? profile.Name[..512] : profile.Name;
        if (message.HasRelativeStopLoss || message.HasStopLoss)
        {
            // TrailingStopLoss is nullable on the model, so it is set only when the model holds a
            // value.
            if (order.TrailingStopLoss != null)
            {
                message.TrailingStopLoss = order.TrailingStopLoss.Value;
            }
        }

        return message;
    }
}
