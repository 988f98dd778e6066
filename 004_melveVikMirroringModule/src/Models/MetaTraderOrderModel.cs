/*
 * Holds one MetaTrader order or position as read from CSV text by CsvHelper, with custom
 * converters for the order type, nullable stop prices and times. Properties marked Ignore are
 * computed or runtime-only and map to no column, while StopLimitPrice may be absent from the
 * input. Identity rests on Ticket alone, so records with the same ticket compare equal and hash
 * alike whatever their other fields.
 */
using melveVik.MirroringModule.CsvConverters;
using melveVik.MirroringModule.Enums;
using CsvHelper.Configuration.Attributes;
using OpenAPI.Models;
using System.Globalization;

namespace melveVik.MirroringModule.Models;

public class MetaTraderOrderModel : IEquatable<MetaTraderOrderModel>
{
    public long Ticket { get; set; }

    [TypeConverter(typeof(MetaTraderOrderTypeConverter))]
    public MetaTraderOrderType Type { get; set; }

    public long MagicNumber { get; set; }

    public string Symbol { get; set; }

    [TypeConverter(typeof(NullableDoubleConverter))]
    public double? StopLoss { get; set; }

    [TypeConverter(typeof(NullableDoubleConverter))]
    public double? TakeProfit { get; set; }

    public double Price { get; set; }

    public decimal Volume { get; set; }

    /// <summary>
    /// Never filled by CSV parsing, so it stays zero until code sets it.
    /// </summary>
    [Ignore] public decimal PreviousVolume { get; set; }

    [TypeConverter(typeof(DateTimeConverter))]
    public DateTimeOffset OpenTime { get; set; }

    [TypeConverter(typeof(DateTimeConverter))]
    public DateTimeOffset? ExpiryTime { get; set; }

    [Optional]
    public double StopLimitPrice { get; set; }

    /// <summary>
    /// Every type other than BuyMarket and SellMarket counts as pending.
    /// </summary>
    [Ignore]
    public bool IsPending =>
        Type == MetaTraderOrderType.BuyMarket ||
        Type == MetaTraderOrderType.SellMarket
            ? false
            : true;

    [Ignore]
    public ProtoOATradeSide TradeSide
    {
        get
        {
            // Any type outside the four buy types yields Sell.
            return Type is MetaTraderOrderType.BuyLimit
                or MetaTraderOrderType.BuyMarket
                or MetaTraderOrderType.BuyStop
                or MetaTraderOrderType.BuyStopLimit
                ? ProtoOATradeSide.Buy
                : ProtoOATradeSide.Sell;
        }
    }

    [Ignore]
    public ProtoOATradeSide ReverseTradeSide
    {
        get
        {
            // TradeSide only ever returns Buy or Sell, so the throwing arm is not reached.
            return TradeSide switch
            {
                ProtoOATradeSide.Buy => ProtoOATradeSide.Sell,
                ProtoOATradeSide.Sell => ProtoOATradeSide.Buy,
                _ => throw new NotImplementedException($"Invalid trade side {TradeSide}")
            };
        }
    }

    public string Comment { get; set; } = string.Empty;

    [Ignore]
    public long? CommentTicket
    {
        get
        {
            // Parses a comment such as "from #12345": splitting on '#' gives "from " and "12345",
            // so the result is 12345. A second '#', leading spaces before the number, or
            // non-digits give null; trailing spaces are allowed.
            if (!string.IsNullOrWhiteSpace(Comment))
                if (Comment.StartsWith("from #", StringComparison.OrdinalIgnoreCase))
                {
                    var splittedString = Comment.Split('#');
                    if (splittedString.Length == 2)
                        if (long.TryParse(splittedString[1], NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out var result))
                            return result;
                }

            return null;
        }
    }

    public bool Equals(MetaTraderOrderModel other)
    {
        return other is not null &&
               Ticket == other.Ticket;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as MetaTraderOrderModel);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Ticket);
    }

    /// <summary>
    /// EqualityComparer.Default treats two nulls as equal and one null as unequal before calling
    /// Equals.
    /// </summary>
    public static bool operator ==(MetaTraderOrderModel left, MetaTraderOrderModel right)
    {
        return EqualityComparer<MetaTraderOrderModel>.Default.Equals(left, right);
    }

    public static bool operator !=(MetaTraderOrderModel left, MetaTraderOrderModel right)
    {
        return !(left == right);
    }
}
