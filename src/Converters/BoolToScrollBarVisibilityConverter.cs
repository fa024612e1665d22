/*
 * Turns a bound boolean into a scroll bar visibility for one-way bindings.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MelroFen.Converters {
    /// <summary>
    /// true → ScrollBarVisibility.Auto, otherwise Hidden (still scrollable, no bar shown).
    /// </summary>
    public class BoolToScrollBarVisibilityConverter : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            // Null or non-boolean values also give Hidden.
            return value is true ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            // One-way only: converting back always throws.
            throw new NotSupportedException();
        }
    }
}
