/*
 * Makes frozen solid brushes from "#AARRGGBB" or "#RRGGBB" text, so they can be shared across
 * threads.
 */
using System.Windows.Media;

namespace melveVik.SharedModule.Models
{
    public static class BrushTools
    {
        public static Brush GetBrushFromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return null;
            }

            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
