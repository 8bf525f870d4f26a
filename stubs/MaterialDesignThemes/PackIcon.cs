// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): a PackIcon control that
// draws its kind as a plain glyph, and the five kinds EvvoDex uses.
using System;
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind { LinkOff, Lock, Printer, AlertOutline, CheckCircle }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.AlertOutline, FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>
        /// Unlike the library's PackIcon, which shows each kind as a vector path through its
        /// control template, this stub draws a Segoe UI Symbol text glyph, sized to 80% of the
        /// smaller side and centred.
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            var glyph = Kind switch
            {
                PackIconKind.LinkOff => "⛓",
                PackIconKind.Lock => "🔒",
                PackIconKind.Printer => "🖶",
                PackIconKind.CheckCircle => "✔",
                _ => "⚠",
            };
            var text = new System.Windows.Media.FormattedText(glyph, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI Symbol"),
                Math.Max(8, Math.Min(ActualWidth, ActualHeight) * 0.8), Foreground,
                System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        }
    }
}
