/*
 * Picks the protective price levels a mirrored copy uses from a MetaTrader order. When reverse is
 * set, the copy trades the opposite direction, so the master's take profit serves as the copy's
 * stop loss and the master's stop loss serves as its take profit. Either method returns null when
 * the chosen level is unset.
 */
using melveVik.MirroringModule.Models;

namespace melveVik.MirroringModule.Extensions;

/// <summary>
/// Provides extension methods for working with MetaTrader 4 orders.
/// </summary>
public static class Mt4OrderExtensions
{
    /// <summary>
    /// Gets the stop loss price of the order.
    /// </summary>
    /// <param name="order">The MT4 order.</param>
    /// <param name="reverse">If set to <c>true</c> then gets take profit else stop loss</param>
    /// <returns>The stop loss price of the order, or null if not specified.</returns>
    public static double? GetStopLossInPrice(this MetaTraderOrderModel order, bool reverse)
    {
        return reverse ? order.TakeProfit : order.StopLoss;
    }

    /// <summary>
    /// Gets the take profit price of the order.
    /// </summary>
    /// <param name="order">The MT4 order.</param>
    /// <param name="reverse">If set to <c>true</c> then gets stop loss else take profit</param>
    /// <returns>
    /// The take profit price of the order, or null if not specified.
    /// </returns>
    public static double? GetTakeProfitInPrice(this MetaTraderOrderModel order, bool reverse)
    {
        return reverse ? order.StopLoss : order.TakeProfit;
    }
}
