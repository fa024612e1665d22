using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelroFen.Converters {
    /// <summary>
    /// MultiBinding converter: true only when every value is the boolean true (an unset or
    /// non-boolean value counts as false).
    /// </summary>
    public class BooleanAndConverter : IMultiValueConverter {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) {
            return values.Count > 0 && values.All(v => v is true);
        }
    }
}
