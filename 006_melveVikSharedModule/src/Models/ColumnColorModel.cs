/*
 * The colour of one table column, stored in user settings by XmlSerializer. The colour is kept as
 * hex text; the brush is made from it only when read, so settings can be edited and saved without
 * creating UI objects.
 */
using System.Windows.Media;
using System.Xml.Serialization;

namespace melveVik.SharedModule.Models
{
    public class ColumnColorModel
    {
        private string _hex;
        /// <summary>
        /// Typed object so that setting Hex loads no UI type.
        /// </summary>
        private object _brush;

        public string Name { get; set; }

        public string PropertyName { get; set; }

        /// <summary>
        /// "#AARRGGBB" or "#RRGGBB".
        /// </summary>
        public string Hex
        {
            get => _hex;
            set
            {
                _hex = value;
                _brush = null;
            }
        }

        [XmlIgnore]
        public Brush Brush
        {
            get => (Brush)(_brush ??= BrushTools.GetBrushFromHex(_hex));
            set
            {
                _brush = value;
                _hex = value?.ToString();
            }
        }
    }
}
