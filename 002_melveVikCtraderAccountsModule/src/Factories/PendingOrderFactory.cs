/*
 * Maps an API pending order onto the order model shown for a symbol. Zero or negative price levels
 * become null, and the lot volume is derived with the symbol's lot size.
 */
using melveVik.CtraderAccountsModule.Models;
using OpenAPI.Models;

namespace melveVik.CtraderAccountsModule.Factories
{
    public static class PendingOrderFactory
    {
        /// <summary>
        /// ExecutedVolume gets the order's Volume as it is, while VolumeInLots is computed from
        /// TradeData.Volume.
        /// </summary>
        public static PendingOrderModel GetPendingOrderModel(PendingOrder order, SymbolModel symbol)
        {
            // Price fills both Price and ExecutionPrice. The expiry is kept only when expiry is
            // enabled on the order.
            return new PendingOrderModel()
            {
                ExecutedVolume = order.Volume,
                ExecutionPrice = order.Price,
                ExpirationTime = order.IsExpiryEnabled ? order.ExpiryTime : null,
                Id = order.Id,
                LastUpdateTime = order.LastUpdateTime,
                Price = order.Price,
                RelativeStopLoss = order.RelativeStopLoss > 0 ? order.RelativeStopLoss : null,
                RelativeTakeProfit = order.RelativeTakeProfit > 0 ? order.RelativeTakeProfit : null,
                Status = order.Status,
                StopLoss = order.StopLossInPrice > 0 ? order.StopLossInPrice : null,
                TakeProfit = order.TakeProfitInPrice > 0 ? order.TakeProfitInPrice : null,
                TradeData = order.TradeData,
                TrailingStopLoss = order.IsTrailingStopLossEnabled,
                Type = order.ProtoType,
                Symbol = symbol,
                VolumeInLots = Helpers.VolumeConverter.UnitsMonetaryToLots(order.TradeData.Volume, symbol.LotSizeInCents),
            };
        }

        private static double GetOrderPrice(ProtoOAOrder order)
        {
            switch (order.OrderType)
            {
                case ProtoOAOrderType.Limit:
                    return order.LimitPrice;

                case ProtoOAOrderType.Stop:
                case ProtoOAOrderType.StopLimit:
                    return order.StopPrice;

                case ProtoOAOrderType.Market:
                case ProtoOAOrderType.MarketRange:
                    return order.ExecutionPrice;

                default:
                    return 0;
            }
        }
    }
}
