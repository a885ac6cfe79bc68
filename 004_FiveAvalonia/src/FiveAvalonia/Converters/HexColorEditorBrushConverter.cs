/*
 * Turns a hex color string from a color editor into a brush. It returns a brush of that color by
 * default, or, with parameter "Foreground", a black or white brush chosen to contrast with that
 * color.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia.Converters
{
    public sealed class HexColorEditorBrushConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var hex = WavelengthColorChoice.NormalizeHex(value as string);
            // A normalized value of any length other than six falls back to black.
            var color = hex.Length == 6 ? Color.Parse("#" + hex) : Colors.Black;
            if (string.Equals(parameter as string, "Foreground", StringComparison.Ordinal))
            {
                // Weighted luminance on a 0 to 255 scale: yellow FFFF00 gives about 226 and gets
                // black text, while blue 0000FF gives about 29 and gets white.
                var luminance = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
                return luminance > 150 ? Brushes.Black : Brushes.White;
            }

            return new SolidColorBrush(color);
        }

        /// <summary>
        /// Conversion is one-way only.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
