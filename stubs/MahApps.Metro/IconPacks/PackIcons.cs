// Stand-in for MahApps.Metro.IconPacks: icon controls that draw their Kind's name as text, scaled
// to the control's size, with the Kind values this application uses.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.IconPacks
{
    public abstract class PackIconControlBase : Control
    {
        protected abstract string KindName { get; }

        /// <summary>16 x 16 unless Width/Height are set.</summary>
        protected override Size MeasureOverride(Size constraint) =>
            new(Math.Min(16, constraint.Width), Math.Min(16, constraint.Height));

        /// <summary>
        /// Draws the Kind's name as text, scaled to fit and centred in the control. The
        /// MahApps.Metro icon packs draw the icon's vector shape instead.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            var text = new FormattedText(KindName, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), 12, Foreground ?? Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            double scale = Math.Min(ActualWidth / text.Width, ActualHeight / text.Height);
            drawingContext.PushTransform(new TranslateTransform((ActualWidth - text.Width * scale) / 2, (ActualHeight - text.Height * scale) / 2));
            drawingContext.PushTransform(new ScaleTransform(scale, scale));
            drawingContext.DrawText(text, new Point(0, 0));
            drawingContext.Pop();
            drawingContext.Pop();
        }
    }

    public abstract class PackIconControl<TKind> : PackIconControlBase where TKind : struct, Enum
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(TKind), typeof(PackIconControl<TKind>),
            new FrameworkPropertyMetadata(default(TKind), FrameworkPropertyMetadataOptions.AffectsRender));

        public TKind Kind
        {
            get => (TKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override string KindName => Kind.ToString();
    }

    public enum PackIconOcticonsKind
    {
        Home,
        Tools
    }

    public enum PackIconMaterialKind
    {
        Developer,
        MessageText,
        Robot,
        ThemeLightDark
    }

    public enum PackIconForkAwesomeKind
    {
        Telegram
    }

    public enum PackIconEntypoKind
    {
        User
    }

    public enum PackIconFontAwesomeKind
    {
        Copy = 343
    }

    public class PackIconOcticons : PackIconControl<PackIconOcticonsKind>
    {
    }

    public class PackIconMaterial : PackIconControl<PackIconMaterialKind>
    {
    }

    public class PackIconForkAwesome : PackIconControl<PackIconForkAwesomeKind>
    {
    }

    public class PackIconEntypo : PackIconControl<PackIconEntypoKind>
    {
    }

    public class PackIconFontAwesome : PackIconControl<PackIconFontAwesomeKind>
    {
    }
}
