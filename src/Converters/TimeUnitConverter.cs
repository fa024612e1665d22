/*
 * Formats a signed long duration as a number with three decimals and a ps, ns, us, ms or s suffix,
 * and parses such text back. The long counts thousandths of a picosecond: Convert divides by 1000
 * before scaling, and ConvertBack multiplies picoseconds by 1000.
 */
using Avalonia.Data.Converters;
using OxyPlot;
using SkiaSharp;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Numerics;
using System.Text.RegularExpressions;
using MelroFen.Data;
using MelroFen.Dock;

namespace MelroFen.Converters {
    public class TimeUnitConverter : IValueConverter {
        public static TimeUnitConverter Instance = new TimeUnitConverter();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            if (value is long val) {
                bool isnegative = val < 0;
                val = (long)BigInteger.Abs(val);

                // Integer division by 1000 drops the remainder before scaling, and each threshold
                // moves up one unit per factor of 1000. Example: 2500000000 gives 2500000, which
                // is at least 1e6, so the result is 2.5 us.
                double elapsedSys_ = val / 1000;
                string unit = " ps";
                if (elapsedSys_ >= 1e12) { elapsedSys_ /= 1e12; unit = " s"; }
                else if (elapsedSys_ >= 1e9) { elapsedSys_ /= 1e9; unit = " ms"; }
                else if (elapsedSys_ >= 1e6) { elapsedSys_ /= 1e6; unit = " us"; }
                else if (elapsedSys_ >= 1e3) { elapsedSys_ /= 1e3; unit = " ns"; }

                if (isnegative) elapsedSys_ *= -1;

                // The number is padded to exactly three decimals, so "2.5" becomes "2.500". The
                // unit strings already begin with a space, so the output reads "2.500  us".
                string r = Math.Round(elapsedSys_, 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
                var splits = r.Split('.');
                if (splits.Length == 1) {
                    r += ".000";
                } else if (splits[1].Length < 3) {
                    for (int i = 0; i < 3 - splits[1].Length; i++) {
                        r += "0"; 
                    }
                }

                return r + " " + unit;
            }
            return null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            if (!(value is string str)) {
                return 0L;
            }

            // Everything except digits, '-' and '.' is removed, so "-1.5 ms" reads as -1.5.
            if (!decimal.TryParse(Regex.Replace(str, @"[^0-9.\-]", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result)) {
                return 0L;
            }

            // Units are tested from ps to ms before plain "s", since each of them also contains an
            // 's'. Text without a unit is taken as the raw long value; for example, "2.500 us"
            // gives 2500000000.
            if (str.Contains("ps", StringComparison.OrdinalIgnoreCase)) {
                result *= 1000;
            } else if (str.Contains("ns", StringComparison.OrdinalIgnoreCase)) {
                result *= 1000000;
            } else if (str.Contains("us", StringComparison.OrdinalIgnoreCase)) {
                result *= 1000000000;
            } else if (str.Contains("ms", StringComparison.OrdinalIgnoreCase)) {
                result *= 1000000000000;
            } else if (str.Contains("s", StringComparison.OrdinalIgnoreCase)) {
                result *= 1000000000000000;
            }

            return (long)result;
        }
    }
}
