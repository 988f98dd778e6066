/*
 * Converts optional doubles for CSV and treats both an empty cell and zero as having no value.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System.Globalization;

namespace melveVik.MirroringModule.CsvConverters;

public class NullableDoubleConverter : DefaultTypeConverter
{
    public override object? ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var number = double.Parse(text, CultureInfo.InvariantCulture);

        // Zero reads back as null, so writing 0 and reading it again gives null; "0.0" and "-0" do
        // the same.
        if (number == 0.0)
        {
            return null;
        }

        return number;
    }

    public override string? ConvertToString(object? value, IWriterRow row, MemberMapData memberMapData)
    {
        var number = (double?)value;

        if (number == null)
        {
            return null;
        }

        // The invariant culture keeps a dot as the decimal separator on any machine locale, which
        // matches the parse above.
        return number.Value.ToString(CultureInfo.InvariantCulture);
    }
}
