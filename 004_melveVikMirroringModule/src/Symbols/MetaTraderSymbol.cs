/*
 * Holds a MetaTrader symbol's trading properties as decimals: digits, tick size and value, lot
 * size, lot limits and step, and margins. The MT4 and MT5 types share them, and
 * CtraderToMetaTraderSlaveAccount bounds follower volumes with MinLot, MaxLot and LotsStep.
 */
namespace melveVik.MirroringModule.Symbols
{
    public abstract class MetaTraderSymbol : SymbolBase
    {
        public int Digits { get; set; }

        public decimal TickSize { get; set; }

        public decimal TickValue { get; set; }

        public decimal LotSize { get; set; }

        public decimal MinLot { get; set; }

        public decimal MaxLot { get; set; }

        public decimal LotsStep { get; set; }

        public decimal InitialMargin { get; set; }

        public decimal MarginMaintenance { get; set; }

        public decimal MarginHedged { get; set; }
    }
}
