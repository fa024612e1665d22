using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MelroFen.Converters {
    /// <summary>
    /// True when the bound number equals the number given as ConverterParameter (e.g. "4").
    /// Both sides are compared as doubles; anything that is not a number is never equal.
    /// </summary>
    public class NumberEqualConverter : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            return AreEqual(value, parameter);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }

        internal static bool AreEqual(object? value, object? parameter) {
            return TryGetNumber(value, out double a) && TryGetNumber(parameter, out double b) && a == b;
        }

        private static bool TryGetNumber(object? o, out double result) {
            result = 0;
            switch (o) {
                case string s:
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
                case IConvertible c and not bool and not char:
                    try {
                        result = c.ToDouble(CultureInfo.InvariantCulture);
                        return true;
                    } catch (Exception) {
                        return false;
                    }
                default:
                    return false;
            }
        }
    }
}
