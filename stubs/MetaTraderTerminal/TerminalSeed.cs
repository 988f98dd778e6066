/*
 * Stand-in for the account set-up of a MetaTrader 4/5 terminal running the app's expert advisor:
 * account number, platform (mt4|mt5), role (master|slave), port, balance, equity and the symbols
 * the terminal trades, read from a JSON seed file or from command-line options.
 */
using System.Globalization;
using System.Text.Json;

namespace MetaTraderTerminal;

public class TerminalSeed
{
    public long AccountNumber { get; set; } = 1;

    /// <summary>"mt4" or "mt5".</summary>
    public string Platform { get; set; } = "mt4";

    /// <summary>"slave" connects to the app's port; "master" listens on it (0 = any free port).</summary>
    public string Role { get; set; } = "slave";

    public int Port { get; set; } = 9000;

    public decimal Balance { get; set; } = 10000m;

    /// <summary>Equals Balance when not given.</summary>
    public decimal? Equity { get; set; }

    public List<SymbolSeed> Symbols { get; set; } = new();

    public static TerminalSeed Load(string path) =>
        JsonSerializer.Deserialize<TerminalSeed>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })
        ?? throw new InvalidDataException($"Empty seed file {path}");
}

/// <summary>One symbol row of the EA's symbols reply (column names = the app's symbol properties).</summary>
public class SymbolSeed
{
    public string Name { get; set; } = "EURUSD";
    public int Digits { get; set; } = 5;
    public decimal TickSize { get; set; } = 0.00001m;
    public decimal TickValue { get; set; } = 1m;
    public decimal LotSize { get; set; } = 100000m;
    public decimal MinLot { get; set; } = 0.01m;
    public decimal MaxLot { get; set; } = 100m;
    public decimal LotsStep { get; set; } = 0.01m;
    public decimal InitialMargin { get; set; }
    public decimal MarginMaintenance { get; set; }
    public decimal MarginHedged { get; set; }

    /// <summary>MT4 only: margin for 1.0 lot buy.</summary>
    public double MarginRequired { get; set; } = 1000;

    /// <summary>MT4 only: the app drops rows that are not true.</summary>
    public bool TradeAllowed { get; set; } = true;

    /// <summary>MT5 only: 0 Disabled, 1 LongOnly, 2 ShortOnly, 3 CloseOnly, 4 Full.</summary>
    public int TradeMode { get; set; } = 4;

    /// <summary>Price at which market orders of this symbol are filled (no price feed here).</summary>
    public double Price { get; set; } = 1;

    /// <summary>Parses "NAME[:digits[:minLot[:maxLot[:lotStep[:price]]]]]", e.g. "EURUSD:5:0.01:50:0.01:1.1".</summary>
    public static SymbolSeed Parse(string text)
    {
        var parts = text.Split(':');
        var symbol = new SymbolSeed { Name = parts[0] };
        var inv = CultureInfo.InvariantCulture;
        if (parts.Length > 1) symbol.Digits = int.Parse(parts[1], inv);
        if (parts.Length > 2) symbol.MinLot = decimal.Parse(parts[2], inv);
        if (parts.Length > 3) symbol.MaxLot = decimal.Parse(parts[3], inv);
        if (parts.Length > 4) symbol.LotsStep = decimal.Parse(parts[4], inv);
        if (parts.Length > 5) symbol.Price = double.Parse(parts[5], inv);
        symbol.TickSize = (decimal)Math.Pow(10, -symbol.Digits);
        return symbol;
    }
}
