// Stand-in for ControlzEx.Theming (ThemeManager, Theme): Light and Dark themes in a few accents,
// each a ResourceDictionary built in code, swapped in the application's merged dictionaries.
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class Theme
    {
        public Theme(string baseColorScheme, string colorScheme, Color accent)
        {
            Name = baseColorScheme + "." + colorScheme;
            BaseColorScheme = baseColorScheme;
            bool dark = baseColorScheme == ThemeManager.BaseColorDark;
            ShowcaseBrush = Freeze(new SolidColorBrush(accent));
            // Each theme here holds only an accent color and three brushes, whereas
            // MahApps.Metro's theme dictionaries define many more colors and brushes, so looking
            // up any other MahApps key under this stub finds nothing.
            Resources = new ResourceDictionary
            {
                ["MahApps.Colors.Accent"] = accent,
                ["MahApps.Brushes.Accent"] = ShowcaseBrush,
                ["MahApps.Brushes.ThemeBackground"] = Freeze(new SolidColorBrush(dark ? Color.FromRgb(0x25, 0x25, 0x25) : Colors.White)),
                ["MahApps.Brushes.ThemeForeground"] = Freeze(new SolidColorBrush(dark ? Colors.White : Colors.Black))
            };
        }

        /// <summary>"Base.Accent", e.g. "Light.Blue".</summary>
        public string Name { get; }

        public string BaseColorScheme { get; }

        public Brush ShowcaseBrush { get; }

        public ResourceDictionary Resources { get; }

        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }

    public class ThemeManager
    {
        internal const string BaseColorLight = "Light";
        internal const string BaseColorDark = "Dark";

        /// <summary>
        /// Two bases times these seven accents give fourteen themes; MahApps.Metro ships more
        /// accents, and a name built from one of those fails to match here.
        /// </summary>
        private static readonly (string Name, Color Color)[] Accents =
        {
            ("Blue", Color.FromRgb(0x11, 0x9E, 0xDA)),
            ("Red", Color.FromRgb(0xE5, 0x14, 0x00)),
            ("Green", Color.FromRgb(0x60, 0xA9, 0x17)),
            ("Orange", Color.FromRgb(0xFA, 0x68, 0x00)),
            ("Purple", Color.FromRgb(0x64, 0x59, 0xDF)),
            ("Teal", Color.FromRgb(0x00, 0xAB, 0xA9)),
            ("Steel", Color.FromRgb(0x64, 0x76, 0x87))
        };

        private readonly List<Theme> _themes;

        private ThemeManager()
        {
            _themes = BaseColors.SelectMany(baseColor => Accents.Select(accent => new Theme(baseColor, accent.Name, accent.Color))).ToList();
        }

        public static ThemeManager Current { get; } = new();

        public IEnumerable<string> BaseColors { get; } = new[] { BaseColorLight, BaseColorDark };

        public IEnumerable<Theme> Themes => _themes;

        /// <summary>
        /// Replaces the theme dictionary in the application's merged dictionaries with the named
        /// theme's (case-insensitive); returns null and changes nothing for an unknown name.
        /// </summary>
        public Theme? ChangeTheme(Application app, string themeName)
        {
            Theme theme = _themes.FirstOrDefault(t => string.Equals(t.Name, themeName, StringComparison.OrdinalIgnoreCase));
            if (theme == null)
            {
                return null;
            }

            Theme current = DetectTheme(app);
            if (current != null)
            {
                app.Resources.MergedDictionaries.Remove(current.Resources);
            }

            app.Resources.MergedDictionaries.Add(theme.Resources);
            return theme;
        }

        /// <summary>The applied theme, or null when none was applied.</summary>
        public Theme? DetectTheme(Application app) =>
            _themes.LastOrDefault(t => app.Resources.MergedDictionaries.Contains(t.Resources));
    }
}
