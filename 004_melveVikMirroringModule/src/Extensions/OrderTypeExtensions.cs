/*
 * Translates order types into two forms. One is a lowercase text name for a MetaTrader order type,
 * optionally for the reversed copy. The other is a pending-or-not test for cTrader order types.
 */
using melveVik.MirroringModule.Enums;

namespace melveVik.MirroringModule.Extensions;

/// <summary>
/// Provides extension methods for working with order types.
/// </summary>
public static class OrderTypeExtensions
{
    /// <summary>
    /// Gets the string representation of the order type.
    /// </summary>
    /// <param name="orderType">The type of the order.</param>
    /// <param name="reverse">Indicates whether the order type should be reversed.</param>
    /// <returns>The string representation of the order type.</returns>
    public static string GetString(this MetaTraderOrderType orderType, bool reverse)
    {
        // Market orders map to "market" whether or not they are reversed, because reversing
        // changes only the direction.
        if (orderType is MetaTraderOrderType.BuyMarket or MetaTraderOrderType.SellMarket) return "market";

        // Reversing swaps limit and stop, matching GetOrderType in ProfileExtensions: a buy limit
        // below the market becomes a stop once it is copied as a sell at the same price.
        // Stop-limit orders become plain "limit".
        if (reverse)
        {
            return orderType switch
            {
                MetaTraderOrderType.BuyLimit or MetaTraderOrderType.SellLimit => "stop",
                MetaTraderOrderType.BuyStop or MetaTraderOrderType.SellStop => "limit",
                MetaTraderOrderType.BuyStopLimit or MetaTraderOrderType.SellStopLimit => "limit",
                _ => string.Empty
            };
        }

        // Any type not listed yields an empty string rather than an exception.
        return orderType switch
        {
            MetaTraderOrderType.BuyLimit or MetaTraderOrderType.SellLimit => "limit",
            MetaTraderOrderType.BuyStop or MetaTraderOrderType.SellStop => "stop",
            MetaTraderOrderType.BuyStopLimit or MetaTraderOrderType.SellStopLimit => "stoplimit",
            _ => string.Empty
        };
    }


    /// <summary>
    /// Determines whether an order type is pending.
    /// </summary>
    /// <param name="orderType">The type of the order.</param>
    /// <returns><c>true</c> if the order type is pending; otherwise, <c>false</c>.</returns>
    public static bool IsPending(this ProtoOAOrderType orderType) => orderType switch
    {
        ProtoOAOrderType.Market => false,
        ProtoOAOrderType.MarketRange => false,
        ProtoOAOrderType.StopLossTakeProfit => false,
        _ => true
    };
}
