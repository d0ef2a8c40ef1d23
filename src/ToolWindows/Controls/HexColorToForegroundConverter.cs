/*
 * Chooses a near-black or white text brush that stays readable on a background given as a hex
 * string. It reuses HexColorToBrushConverter's parsing, so both converters accept the same input.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace StartScreen.ToolWindows.Controls
{
    /// <summary>
    /// Pick a contrasting foreground (dark or light) for a given background hex color.
    /// </summary>
    public class HexColorToForegroundConverter : IValueConverter
    {
        /// <summary>
        /// Both result brushes are created once and frozen, and every conversion returns one of
        /// them.
        /// </summary>
        private static readonly SolidColorBrush _darkBrush = CreateFrozen(Color.FromRgb(0x1E, 0x1E, 0x1E));
        private static readonly SolidColorBrush _lightBrush = CreateFrozen(Color.FromRgb(0xFF, 0xFF, 0xFF));

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (HexColorToBrushConverter.TryParseColor(value, out _, out Color color))
            {
                // This weighted luma falls between 0 and 1. For "ff3333", (0.299*255 + 0.587*51 +
                // 0.114*51)/255 ≈ 0.439, which gives white text.
                double luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
                // A luminance of exactly 0.5 still gets the light brush.
                return luminance > 0.5 ? _darkBrush : _lightBrush;
            }

            // Input that cannot be parsed follows the system theme's text color.
            return SystemColors.ControlTextBrush;
        }

        private static SolidColorBrush CreateFrozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
