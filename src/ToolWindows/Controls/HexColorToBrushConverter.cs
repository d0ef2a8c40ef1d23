using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace StartScreen.ToolWindows.Controls
{
    /// <summary>
    /// Convert a 6-digit hex color string (e.g. "ff3333") to a WPF SolidColorBrush.
    /// Falls back to mid-gray for null/invalid input.
    /// </summary>
    public class HexColorToBrushConverter : IValueConverter
    {
        // Cache parsed brushes — WPF tree views re-converter on every container
        // realize, so a 200-row tree would otherwise allocate ~200 brushes per
        // re-bind. Cap the cache to defend against unbounded label sets.
        private const int _maximumCachedColors = 256;
        private static readonly Dictionary<string, SolidColorBrush> _cache =
            new Dictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);
        private static readonly SolidColorBrush _fallbackBrush =
            CreateFrozen(Color.FromRgb(0x80, 0x80, 0x80));

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (TryParseColor(value, out var hex, out var color))
            {
                lock (_cache)
                {
                    // Keys compare case-insensitively, so "FF3333" and "ff3333" share one brush.
                    if (_cache.TryGetValue(hex, out SolidColorBrush cachedBrush))
                    {
                        return cachedBrush;
                    }

                    // Clearing everything at the cap keeps memory bounded without tracking usage;
                    // brushes already handed out stay valid because they are frozen.
                    if (_cache.Count >= _maximumCachedColors)
                    {
                        _cache.Clear();
                    }

                    SolidColorBrush brush = CreateFrozen(color);
                    _cache[hex] = brush;
                    return brush;
                }
            }

            return _fallbackBrush;
        }

        internal static bool TryParseColor(object value, out string hex, out Color color)
        {
            // Surrounding whitespace and any leading '#' characters are removed, so " #ff3333 "
            // parses the same as "ff3333"; non-string values yield null and fail.
            hex = (value as string)?.Trim().TrimStart('#');
            color = default;
            // Exactly six hex digits are required; three-digit or eight-digit forms with alpha are
            // rejected and fall back to gray.
            if (hex == null
                || hex.Length != 6
                || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint rgb))
            {
                return false;
            }

            // Example: "ff3333" gives rgb 0xFF3333, split into R=0xFF, G=0x33, B=0x33.
            color = Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF));
            return true;
        }

        private static SolidColorBrush CreateFrozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            // Frozen brushes can be shared across bindings and threads, which the static cache
            // relies on.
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
