using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MelroFen.Converters {
    /// <summary>
    /// Shows an enum member by its name; null gives an empty string.
    /// </summary>
    public class EnumToStringConverter : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            return value?.ToString() ?? string.Empty;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            if (value is string s && targetType.IsEnum && Enum.TryParse(targetType, s, out object? result)) {
                return result;
            }
            throw new NotSupportedException();
        }
    }
}
