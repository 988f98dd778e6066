/*
 * Removes the trailing zeros that decimal arithmetic keeps in the scale, e.g. 1.2300m becomes
 * 1.23m, so values compare and print in their shortest form.
 */
namespace melveVik.SharedModule.Helpers
{
    public static class DecimalNormalizer
    {
        public static decimal Normalize(decimal value)
        {
            return value / 1.000000000000000000000000000000000m;
        }
    }
}
