/*
 * Adds the MT4-only trade-allowed flag and margin figure to MetaTraderSymbol; concrete subclasses
 * supply ProfileName.
 */
namespace melveVik.MirroringModule.Symbols
{
    public abstract class Mt4Symbol : MetaTraderSymbol
    {
        public bool TradeAllowed { get; set; }

        /// <summary>
        /// Margin required for opening 1.0 lot buy
        /// </summary>
        public double MarginRequired { get; set; }

        public override string ProfileName { get; set; } = null!;
    }
}
