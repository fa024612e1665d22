/*
 * Avalonia value converter that turns a bound value into true when it is non-null; it works one
 * way only.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MelroFen.Converters {
    /// <summary>
    /// True when the bound value is not null.
    /// </summary>
    public class ObjectNotNullConverter : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            // The parameter is ignored, so any non-null value, even false or zero, gives true.
            return value != null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            // Binding back to the source always throws.
            throw new NotSupportedException();
        }
    }
}
