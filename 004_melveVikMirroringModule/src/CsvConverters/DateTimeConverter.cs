/*
 * Reads and writes DateTimeOffset values as minute-precision local-time CSV text, and returns
 * values read from a file in UTC.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System.Globalization;

namespace melveVik.MirroringModule.CsvConverters;

public class DateTimeConverter : DefaultTypeConverter
{
    /// <summary>
    /// The format has no seconds or offset, so a write and read round trip truncates to the minute.
    /// </summary>
    public const string TimeFormat = "yyyy.MM.dd HH:mm";

    public override object? ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // The text carries no zone, so it is taken as the machine's local time and then shifted to
        // UTC; for example, 10:30 read at UTC+2 becomes 08:30 at offset zero.
        return DateTimeOffset.ParseExact(text, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).ToUniversalTime();
    }

    public override string? ConvertToString(object? value, IWriterRow row, MemberMapData memberMapData)
    {
        if (value == null)
        {
            return null;
        }

        var dateTimeOffset = (DateTimeOffset)value;

        // Converting back to local time mirrors the read above, so the file always holds the
        // machine's local clock time.
        dateTimeOffset = dateTimeOffset.ToLocalTime();

        return dateTimeOffset.ToString(TimeFormat, CultureInfo.InvariantCulture);
    }
}
