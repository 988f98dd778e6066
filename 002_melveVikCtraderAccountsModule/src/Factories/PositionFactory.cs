/*
 * Maps an API market order onto a position model for a symbol, turning unset stop-loss and
 * take-profit prices into null.
 */
using melveVik.CtraderAccountsModule.Models;
using OpenAPI.Models;

namespace melveVik.CtraderAccountsModule.Factories
{
    public static class PositionFactory
    {
        public static PositionModel GetPositionModel(MarketOrder order, SymbolModel symbol)
        {
            // A stop-loss or take-profit of zero or less maps to null. VolumeInLots divides
            // TradeData.Volume by the symbol's lot size through VolumeConverter.
            return new PositionModel
            {
                GuaranteedStopLoss = order.GuaranteedStopLoss,
                Id = order.Id,
                LastUpdateTime = order.LastUpdateTime,
                MarginRate = order.MarginRate,
                MirroringCommission = order.MirroringCommission,
                Price = order.Price,
                Status = order.Status,
                StopLoss = order.StopLossInPrice > 0 ? order.StopLossInPrice : null,
                TakeProfit = order.TakeProfitInPrice > 0 ? order.TakeProfitInPrice : null,
                Swap = order.Swap,
                UsedMargin = (long)order.UsedMargin,
                TradeData = order.TradeData,                
                StopTriggerMethod = order.StopTriggerMethod,
                Symbol = symbol,                
                Commission = order.Commission,
                VolumeInLots = Helpers.VolumeConverter.UnitsMonetaryToLots(order.TradeData.Volume, symbol.LotSizeInCents),
            };
        }
    }
}
