/*
 * One executed deal of an account, as built by HistoricalTradeFactory; the closing fields are set
 * only for deals that close part or all of a position. Two records are equal when both the deal
 * id and the account id match, which is what the history list and the stored trades test.
 */
using System;

namespace melveVik.CtraderAccountsModule.Models
{
    public class HistoricalTradeModel : IEquatable<HistoricalTradeModel>
    {
        public long Id { get; set; }
        public long AccountId { get; set; }
        public long SymbolId { get; set; }
        public SymbolModel Symbol { get; set; }
        public long OrderId { get; set; }
        public long PositionId { get; set; }
        public decimal Volume { get; set; }
        public decimal FilledVolume { get; set; }
        public decimal ClosedVolume { get; set; }
        public ProtoOATradeSide TradeSide { get; set; }
        public ProtoOADealStatus Status { get; set; }
        public long Commission { get; set; }
        public double ExecutionPrice { get; set; }
        public double MarginRate { get; set; }
        public double BaseToUsdConversionRate { get; set; }
        public DateTimeOffset CreationTime { get; set; }
        public DateTimeOffset ExecutionTime { get; set; }
        public DateTimeOffset LastUpdateTime { get; set; }
        public bool IsClosing { get; set; }
        public long GrossProfit { get; set; }
        public long Swap { get; set; }
        public long ClosedBalance { get; set; }
        public double QuoteToDepositConversionRate { get; set; }
        public bool Equals(HistoricalTradeModel other) => other != null && other.Id == Id && other.AccountId == AccountId;
    }
}
