using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MelroFen.Converters {
    /// <summary>
    /// True when the bound number differs from the number given as ConverterParameter (e.g. "0").
    /// A value that is not a number counts as unequal.
    /// </summary>
    public class NumberUnequalConverter : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            return !NumberEqualConverter.AreEqual(value, parameter);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
