/*
 * Fills the stop loss and take profit of a new-order request built by ProfileExtensions, from a
 * cTrader execution event, a cTrader order model or a MetaTrader order. Each overload reads the
 * request's OrderType, so it must run after the type is set. Market and MarketRange requests get
 * relative distances; pending requests get prices. A symbol mapping can turn off copying of either
 * level, and with no mapping both are copied. When reverse is set, the two levels swap roles
 * because the copy trades the opposite side.
 */
using melveVik.CtraderAccountsModule.Extensions;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.SymbolMappings;
using SymbolModel = melveVik.CtraderAccountsModule.Models.SymbolModel;

namespace melveVik.MirroringModule.Extensions;

/// <summary>
/// Provides extension methods for setting protection parameters in a <see cref="ProtoOANewOrderReq"/> object.
/// </summary>
public static class ProtoOaNewOrderReqExtensions
{
    /// <summary>
    /// Sets the order request protection settings based on the provided parameters.
    /// </summary>
    /// <param name="orderReq">The order request object.</param>
    /// <param name="executionEvent">The execution event object.</param>
    /// <param name="symbol">The symbol model.</param>
    /// <param name="reverse">Indicates whether the order is reversed.</param>
    /// <param name="symbolMapping">The symbol mapping configuration (optional).</param>
    public static void SetOrderRequestProtection(this ProtoOANewOrderReq orderReq, ProtoOAExecutionEvent executionEvent,
        SymbolModel symbol, bool reverse, CtraderSymbolMapping? symbolMapping = null)
    {
        // A null mapping means there are no per-symbol settings, so both levels are copied.
        var copyStopLoss = symbolMapping == null || symbolMapping.CopyStopLoss;
        var copyTakeProfit = symbolMapping == null || symbolMapping.CopyTakeProfit;

        // Market requests take protection as relative distances; every other type takes absolute
        // prices.
        if (orderReq.OrderType == ProtoOAOrderType.Market || orderReq.OrderType == ProtoOAOrderType.MarketRange)
        {
            // A null from the order helpers leaves the request field unset. This matters because
            // ProfileExtensions checks the HasRelativeStopLoss and HasStopLoss flags before
            // copying the trailing stop.
            long? stopLoss = copyStopLoss ? executionEvent.Order.GetRelativeStopLoss(reverse) : null;
            long? takeProfit = copyTakeProfit ? executionEvent.Order.GetRelativeTakeProfit(reverse) : null;
            if (stopLoss.HasValue)
                orderReq.RelativeStopLoss = stopLoss.Value;
            if (takeProfit.HasValue)
                orderReq.RelativeTakeProfit = takeProfit.Value;
        }
        else
        {
            // Pending requests take price levels computed from the execution event and symbol,
            // swapped when reverse is set.
            double? stopLoss = copyStopLoss ? executionEvent.GetStopLossInPrice(symbol, reverse) : null;
            double? takeProfit = copyTakeProfit ? executionEvent.GetTakeProfitInPrice(symbol, reverse) : null;
            if (stopLoss.HasValue)
                orderReq.StopLoss = stopLoss.Value;
            if (takeProfit.HasValue)
                orderReq.TakeProfit = takeProfit.Value;
        }
    }

    /// <summary>
    /// Sets the order request protection settings based on the provided parameters.
    /// </summary>
    /// <param name="orderReq">The order request object.</param>
    /// <param name="order">The order model.</param>
    /// <param name="symbol">The symbol model.</param>
    /// <param name="reverse">Indicates whether the order is reversed.</param>
    /// <param name="symbolMapping">The symbol mapping configuration (optional).</param>
    public static void SetOrderRequestProtection(this ProtoOANewOrderReq orderReq, CtraderOrderModel order,
        SymbolModel symbol, bool reverse, CtraderSymbolMapping? symbolMapping = null)
    {
        var copyStopLoss = symbolMapping == null || symbolMapping.CopyStopLoss;
        var copyTakeProfit = symbolMapping == null || symbolMapping.CopyTakeProfit;

        // Same logic as the execution-event overload, reading from the stored order model instead.
        if (orderReq.OrderType == ProtoOAOrderType.Market || orderReq.OrderType == ProtoOAOrderType.MarketRange)
        {
            long? stopLoss = copyStopLoss ? order.GetRelativeStopLoss(reverse) : null;
            long? takeProfit = copyTakeProfit ? order.GetRelativeTakeProfit(reverse) : null;
            if (stopLoss.HasValue)
                orderReq.RelativeStopLoss = stopLoss.Value;
            if (takeProfit.HasValue)
                orderReq.RelativeTakeProfit = takeProfit.Value;
        }
        else
        {
            double? stopLoss = copyStopLoss ? order.GetStopLossInPrice(symbol, reverse) : null;
            double? takeProfit = copyTakeProfit ? order.GetTakeProfitInPrice(symbol, reverse) : null;
            if (stopLoss.HasValue)
                orderReq.StopLoss = stopLoss.Value;
            if (takeProfit.HasValue)
                orderReq.TakeProfit = takeProfit.Value;
        }
    }

    /// <summary>
    /// Sets the order request protection settings based on the provided parameters.
    /// </summary>
    /// <param name="orderReq">The order request object.</param>
    /// <param name="order">The MetaTrader order model.</param>
    /// <param name="reverse">Indicates whether the order is reversed.</param>
    /// <param name="symbol">The symbol model.</param>
    /// <param name="symbolMapping">The symbol mapping configuration (optional).</param>
    public static void SetOrderRequestProtection(this ProtoOANewOrderReq orderReq, MetaTraderOrderModel order,
        bool reverse, SymbolModel symbol, CtraderSymbolMapping? symbolMapping = null)
    {
        var copyStopLoss = symbolMapping == null || symbolMapping.CopyStopLoss;
        var copyTakeProfit = symbolMapping == null || symbolMapping.CopyTakeProfit;

        if (orderReq.OrderType == ProtoOAOrderType.Market || orderReq.OrderType == ProtoOAOrderType.MarketRange)
        {
            // The mapping's flags gate the copy's levels, so with reverse the master's stop loss
            // needs the take profit flag and its take profit the stop loss flag.
            if (reverse ? copyTakeProfit : copyStopLoss)
            {
                if (order.StopLoss != null)
                {
                    // The gap between entry price and stop loss is converted to the symbol's
                    // relative units by ToRelative. Math.Abs makes it the same for buys and sells,
                    // for example price 1.10500 and stop 1.10000 give 0.00500 before conversion.
                    var relative = symbol.ToRelative(Math.Abs(order.Price - order.StopLoss.Value));
                    // When reversed, the master's stop distance becomes the copy's take profit
                    // distance, because the copy moves the other way.
                    if (reverse)
                    {
                        orderReq.RelativeTakeProfit = relative;
                    }
                    else
                    {
                        orderReq.RelativeStopLoss = relative;
                    }
                }
            }

            // Take profit is handled the same way; with reverse, the master's take profit distance
            // becomes the copy's stop loss distance.
            if (reverse ? copyStopLoss : copyTakeProfit)
            {
                if (order.TakeProfit != null)
                {
                    var relative = symbol.ToRelative(Math.Abs(order.Price - order.TakeProfit.Value));
                    if (reverse)
                    {
                        orderReq.RelativeStopLoss = relative;
                    }
                    else
                    {
                        orderReq.RelativeTakeProfit = relative;
                    }
                }
            }
        }
        else
        {
            // Pending requests get price levels rounded to the symbol's digits; with reverse, the
            // copy's stop loss is the master's take profit.
            if (copyStopLoss)
            {
                if (reverse)
                {
                    if (order.TakeProfit != null)
                    {
                        orderReq.StopLoss = Math.Round(order.TakeProfit.Value, symbol.Digits);
                    }
                }
                else if (order.StopLoss != null)
                {
                    orderReq.StopLoss = Math.Round(order.StopLoss.Value, symbol.Digits);
                }
            }

            // Likewise, the copy's take profit is the master's stop loss when reversed, and the
            // master's take profit otherwise.
            if (copyTakeProfit)
            {
                if (reverse)
                {
                    if (order.StopLoss != null)
                    {
                        orderReq.TakeProfit = Math.Round(order.StopLoss.Value, symbol.Digits);
                    }
                }
                else if (order.TakeProfit != null)
                {
                    orderReq.TakeProfit = Math.Round(order.TakeProfit.Value, symbol.Digits);
                }
            }
        }
    }
}
