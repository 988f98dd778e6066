/*
 * Stand-in for an order or position held by a MetaTrader 4/5 terminal, with the fields the app's
 * expert advisor reports in its "orders" reply; the type codes 0-7 are the EA's.
 */
namespace MetaTraderTerminal;

public enum OrderType
{
    BuyMarket,
    SellMarket,
    BuyLimit,
    SellLimit,
    BuyStop,
    SellStop,
    BuyStopLimit,
    SellStopLimit
}

public class TerminalOrder
{
    public long Ticket { get; set; }
    public OrderType Type { get; set; }
    public long MagicNumber { get; set; }
    public string Symbol { get; set; } = "";

    /// <summary>0 = none.</summary>
    public double StopLoss { get; set; }

    /// <summary>0 = none.</summary>
    public double TakeProfit { get; set; }

    public double Price { get; set; }
    public decimal Volume { get; set; }
    public DateTime OpenTime { get; set; }
    public DateTime? ExpiryTime { get; set; }
    public double StopLimitPrice { get; set; }
    public string Comment { get; set; } = "";

    public bool IsPending => Type is not (OrderType.BuyMarket or OrderType.SellMarket);

    public TerminalOrder Clone() => (TerminalOrder)MemberwiseClone();
}
