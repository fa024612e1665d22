using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MelroFen.Converters {
    /// <summary>
    /// true → 1 (fully visible), anything else → 0 (transparent); used for loading overlays.
    /// </summary>
    public class BoolToOpacityConverter : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            return value is true ? 1d : 0d;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
