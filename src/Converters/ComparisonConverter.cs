using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MelroFen.Converters {
    /// <summary>
    /// True when the bound value equals ConverterParameter (typically an enum member given with
    /// x:Static). Converting back yields the parameter for true and leaves the source alone
    /// otherwise, so it also serves radio-button style bindings.
    /// </summary>
    public class ComparisonConverter : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            return Equals(value, parameter);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            return value is true ? parameter : BindingOperations.DoNothing;
        }
    }
}
