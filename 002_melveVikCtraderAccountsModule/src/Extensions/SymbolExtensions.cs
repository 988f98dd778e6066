/*
 * Moves prices by point or pip counts, rounded to the symbol's Digits, and scales price distances
 * into relative long values.
 */
using melveVik.CtraderAccountsModule.Models;

namespace melveVik.CtraderAccountsModule.Extensions;

public static class SymbolExtensions
{
    public static double AddPointsToPrice(this SymbolModel symbol, double price, long points)
    {
        // one point = 0.00001
        var pointsInPrice = points * 0.00001;

        // The point size is the same for every symbol: with Digits 5, 1.23450 plus 25 points gives
        // 1.23475.
        return Math.Round(price + pointsInPrice, symbol.Digits);
    }

    public static double AddPipsToPrice(this SymbolModel symbol, double price, long pips)
    {
        // for example AUD/USD one pip = 0.0001
        var pipsInPrice = pips * symbol.PipSize;

        return Math.Round(price + pipsInPrice, symbol.Digits);
    }

    /// <summary>
    /// Scaling comes before rounding to Digits places, and the cast drops any fraction left over;
    /// 0.0025 becomes 250.
    /// </summary>
    public static long ToRelative(this SymbolModel symbol, double valueInPrice)
    {
        // https://help.ctrader.com/open-api/creating-new-trades/#position-sl-tp
        return (long)Math.Round(valueInPrice * 100_000, symbol.Digits);
    }
}
