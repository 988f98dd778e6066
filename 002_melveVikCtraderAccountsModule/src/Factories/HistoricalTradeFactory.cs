/*
 * Turns an API deal into a historical trade model for one account and symbol. Volumes become lots
 * through the symbol's lot size. Unix millisecond timestamps become local DateTimeOffset values.
 * Deals that close part or all of a position also carry close details.
 */
using melveVik.CtraderAccountsModule.Models;
using OpenAPI.Models;
using System;

namespace melveVik.CtraderAccountsModule.Factories
{
    public static class HistoricalTradeFactory
    {
        /// <summary>
        /// The symbol must belong to the deal, because its LotSizeInCents converts both the deal
        /// volume and the filled volume.
        /// </summary>
        public static HistoricalTradeModel GetHistoricalTrade(ProtoOADeal deal, SymbolModel symbol, AccountModel account)
        {
            // Commission, execution price, margin rate and conversion rate are copied as sent,
            // without any unit conversion.
            var model = new HistoricalTradeModel
            {
                Id = deal.DealId,
                AccountId = account.Id,
                SymbolId = deal.SymbolId,
                Symbol = symbol,
                OrderId = deal.OrderId,
                PositionId = deal.PositionId,
                Volume = Helpers.VolumeConverter.UnitsMonetaryToLots(deal.Volume, symbol.LotSizeInCents),
                FilledVolume = Helpers.VolumeConverter.UnitsMonetaryToLots(deal.FilledVolume, symbol.LotSizeInCents),
                TradeSide = deal.TradeSide,
                Status = deal.DealStatus,
                Commission = deal.Commission,
                ExecutionPrice = deal.ExecutionPrice,
                MarginRate = deal.MarginRate,
                BaseToUsdConversionRate = deal.BaseToUsdConversionRate,
                CreationTime = DateTimeOffset.FromUnixTimeMilliseconds(deal.CreateTimestamp).ToLocalTime(),
                ExecutionTime = DateTimeOffset.FromUnixTimeMilliseconds(deal.ExecutionTimestamp).ToLocalTime(),
                LastUpdateTime = DateTimeOffset.FromUnixTimeMilliseconds(deal.UtcLastUpdateTimestamp).ToLocalTime(),
            };

            // Google.Protobuf leaves an unset message field null, so a non-null close detail marks
            // the deal as closing a position. The closed volume is converted to lots, while
            // profit, swap and balance are copied raw.
            if (deal.ClosePositionDetail != null)
            {
                model.IsClosing = true;
                model.ClosedVolume = Helpers.VolumeConverter.UnitsMonetaryToLots(deal.ClosePositionDetail.ClosedVolume, symbol.LotSizeInCents);
                model.GrossProfit = deal.ClosePositionDetail.GrossProfit;
                model.Swap = deal.ClosePositionDetail.Swap;
                model.ClosedBalance = deal.ClosePositionDetail.Balance;
                model.QuoteToDepositConversionRate = deal.ClosePositionDetail.QuoteToDepositConversionRate;
            }
            else
            {
                model.IsClosing = false;
            }

            return model;
        }
    }
}
