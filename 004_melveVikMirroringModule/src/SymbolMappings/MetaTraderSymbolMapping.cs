/*
 * The mapping record for MetaTrader followers, adding a ninth CSV column, Max Slippage, which
 * defaults to 1.
 */
using CsvHelper.Configuration.Attributes;
using System;

namespace melveVik.MirroringModule.SymbolMappings
{
    public class MetaTraderSymbolMapping : SymbolMappingBase
    {
        [Index(8)]
        [Name("Max Slippage")]
        public int MaxSlippage { get; set; } = 1;
    }
}
