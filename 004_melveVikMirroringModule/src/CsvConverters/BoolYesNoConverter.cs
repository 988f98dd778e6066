/*
 * Converts booleans to and from the CSV words "Yes" and "No" for CsvHelper.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;

namespace melveVik.MirroringModule.CsvConverters;

public class BoolYesNoConverter : DefaultTypeConverter
{
    public override object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
    {
        // Only a case-insensitive "Yes" reads as true; empty or missing text and any other word
        // read as false.
        return string.Equals(text, "Yes", StringComparison.OrdinalIgnoreCase);
    }

    public override string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
    {
        // A boxed true writes "Yes"; false, null or a non-bool value writes "No".
        return ((value is bool && (bool)value) == true) ? "Yes" : "No";
    }
}
