/*
 * Stores Mt5SymbolTradeMode values in CSV as their integer codes and rejects empty cells and
 * values of other types.
 */
using melveVik.MirroringModule.Enums;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System.Globalization;

namespace melveVik.MirroringModule.CsvConverters;

public class Mt5SymbolTradeModeConverter : DefaultTypeConverter
{
    public override object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentNullException(nameof(text));
        }

        // The cast does not check the range, so a number such as 9 still yields an
        // Mt5SymbolTradeMode; non-numeric text makes int.Parse throw.
        return (Mt5SymbolTradeMode)int.Parse(text, CultureInfo.InvariantCulture);
    }

    public override string ConvertToString(object? value, IWriterRow row, MemberMapData memberMapData)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        // An exact type match is required, so a boxed int or a different enum is rejected instead
        // of written.
        if (value.GetType() != typeof(Mt5SymbolTradeMode))
        {
            throw new ArgumentException($"The provided value is not a valid symbol trade mode {value}");
        }

        return ((int)value).ToString(CultureInfo.InvariantCulture);
    }
}
