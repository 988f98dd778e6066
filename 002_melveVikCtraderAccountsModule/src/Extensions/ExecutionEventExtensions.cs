/*
 * Reads stop-loss and take-profit prices, ids and closed volume shares from execution events. An
 * absolute price set on the order wins over one set on the position. Otherwise a price is derived
 * from the order's relative distance and the symbol. The reverse overloads swap stop loss and take
 * profit.
 */
using OpenAPI.Models;
using System;

namespace melveVik.CtraderAccountsModule.Extensions
{
    public static class ExecutionEventExtensions
    {
        public static double? GetStopLossInPrice(this ProtoOAExecutionEvent executionEvent, Models.SymbolModel symbol)
        {
            return GetStopLossInPrice(executionEvent.Order, executionEvent.Position, symbol);
        }

        /// <summary>
        /// HasStopLoss tests field presence, so an unset stop loss, rather than a zero value,
        /// decides whether the next source is tried.
        /// </summary>
        public static double? GetStopLossInPrice(ProtoOAOrder order, ProtoOAPosition position, Models.SymbolModel symbol)
        {
            if (order.HasStopLoss)
            {
                return order.StopLoss;
            }

            if (position.HasStopLoss)
            {
                return position.StopLoss;
            }

            // StopLossTakeProfit orders, and orders without a relative distance, give no derived
            // price.
            var relativeStopLoss = order.GetRelativeStopLoss();
            if (!relativeStopLoss.HasValue || order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
            {
                return null;
            }

            var price = order.GetPrice();
            // A price of zero leaves nothing to measure the distance from, so the result is null.
            if (price == 0)
            {
                return null;
            }

            // For a buy, the distance is passed negated; for a sell, it is passed as it is. The
            // take-profit method does the opposite. Results are rounded to symbol.Digits, e.g.
            // 1.234567 with Digits 5 becomes 1.23457.
            if (order.TradeData.TradeSide == ProtoOATradeSide.Buy)
            {
                return Math.Round(symbol.AddPointsToPrice(price, -relativeStopLoss.Value), symbol.Digits);
            }

            return Math.Round(symbol.AddPointsToPrice(price, relativeStopLoss.Value), symbol.Digits);
        }

        public static double? GetTakeProfitInPrice(this ProtoOAExecutionEvent executionEvent, Models.SymbolModel symbol)
        {
            return GetTakeProfitInPrice(executionEvent.Order, executionEvent.Position, symbol);
        }

        public static double? GetTakeProfitInPrice(ProtoOAOrder order, ProtoOAPosition position, Models.SymbolModel symbol)
        {
            if (order.HasTakeProfit)
            {
                return order.TakeProfit;
            }

            if (position.HasTakeProfit)
            {
                return position.TakeProfit;
            }

            var relativeTakeProfit = order.GetRelativeTakeProfit();
            if (!relativeTakeProfit.HasValue || order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
            {
                return null;
            }

            var price = order.GetPrice();
            if (price == 0)
            {
                return null;
            }

            if (order.TradeData.TradeSide == ProtoOATradeSide.Buy)
            {
                return Math.Round(symbol.AddPointsToPrice(price, relativeTakeProfit.Value), symbol.Digits);
            }

            return Math.Round(symbol.AddPointsToPrice(price, -relativeTakeProfit.Value), symbol.Digits);
        }

        /// <summary>
        /// Returns the position id when the event carries one, and falls back to the order id
        /// otherwise.
        /// </summary>
        public static long GetId(this ProtoOAExecutionEvent executionEvent)
        {
            return executionEvent.Position.HasPositionId
                ? executionEvent.Position.PositionId
                : executionEvent.Order.OrderId;
        }

        /// <summary>
        /// With reverse set, the stop loss is read from the take-profit side; the next method reads
        /// the take profit from the stop-loss side.
        /// </summary>
        public static double? GetStopLossInPrice(this ProtoOAExecutionEvent executionEvent, Models.SymbolModel symbol, bool reverse)
        {
            return !reverse ? executionEvent.GetStopLossInPrice(symbol) : executionEvent.GetTakeProfitInPrice(symbol);
        }

        public static double? GetTakeProfitInPrice(this ProtoOAExecutionEvent executionEvent, Models.SymbolModel symbol, bool reverse)
        {
            return !reverse ? executionEvent.GetTakeProfitInPrice(symbol) : executionEvent.GetStopLossInPrice(symbol);
        }

        /// <summary>
        /// Gives a fraction, not a percent scaled by 100. A remaining position volume of 0 counts
        /// as a full close and returns 1, which also keeps the divisor below nonzero.
        /// </summary>
        public static decimal GetClosedVolumePercent(this ProtoOAExecutionEvent executionEvent)
        {
            if (executionEvent.Position.TradeData.Volume == 0)
            {
                return 1;
            }

            var totalVolume = executionEvent.GetTotalVolume();

            // The executed volume is divided by the remaining volume plus the executed volume. For
            // example, 3000 left and 1000 executed give 1000 / 4000 = 0.25.
            return (decimal)executionEvent.Order.ExecutedVolume / totalVolume;
        }

        public static long GetTotalVolume(this ProtoOAExecutionEvent executionEvent)
        {
            return executionEvent.Position.TradeData.Volume + executionEvent.Order.ExecutedVolume;
        }
    }
}
