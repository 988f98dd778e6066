/*
 * Turns a long into an int by keeping only its last nine decimal digits, so 12345678901 becomes
 * 345678901.
 */
using System.Globalization;

namespace melveVik.CtraderAccountsModule.Helpers
{
    public static class LongToInt
    {
        public static int ToInt(this long number)
        {
            string text = number.ToString(CultureInfo.InvariantCulture);
            text = text.Length > 9 ? text[^9..^0] : text;
            return int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
