/*
 * Adds the MT5 trade mode to MetaTraderSymbol; when it is read from CSV,
 * Mt5SymbolTradeModeConverter parses that column instead of the default enum parsing.
 */
using melveVik.MirroringModule.CsvConverters;
using melveVik.MirroringModule.Enums;
using CsvHelper.Configuration.Attributes;

namespace melveVik.MirroringModule.Symbols
{
    public abstract class Mt5Symbol : MetaTraderSymbol
    {
        [TypeConverter(typeof(Mt5SymbolTradeModeConverter))]
        public Mt5SymbolTradeMode TradeMode { get; set; }

        public override string ProfileName { get; set; } = null!;
    }
}
