/*
 * Turns an equality test into EqualValue or NotEqualValue, which default to true and false. As a
 * single-value converter it compares the bound value with the converter parameter; as a
 * multi-value converter it compares every bound value with the first. Both paths use AreEqual,
 * which tries a type conversion when a plain Equals check fails.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace NationalInstruments.Skyline.ServerConfigurator.Converters
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Used by XAML")]
    internal class EqualityConverter : IValueConverter, IMultiValueConverter
    {
        public object EqualValue { get; set; } = true;

        public object NotEqualValue { get; set; } = false;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!AreEqual(value, parameter))
            {
                return NotEqualValue;
            }

            return EqualValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // With the defaults, value true and parameter "B" return "B". Value false returns
            // Binding.DoNothing, so the source is not touched.
            if (!Equals(EqualValue, value))
            {
                return Binding.DoNothing;
            }

            return parameter;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Zero or one value counts as all equal.
            if (values.Length < 2)
            {
                return EqualValue;
            }

            var first = values[0];
            for (int i = 1; i < values.Length; ++i)
            {
                object other = values[i];
                if (!AreEqual(first, other))
                {
                    return NotEqualValue;
                }
            }

            return EqualValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private bool AreEqual(object value1, object value2)
        {
            if (Equals(value1, value2))
            {
                return true;
            }

            if (value1 != null && value2 != null)
            {
                // Try to convert value2 to value1's type
                try
                {
                    if (value2 is IConvertible)
                    {
                        // Converts value2 to value1's type using the current culture. For example,
                        // int 3 and string "3" compare equal because "3" becomes 3. When value2 is
                        // IConvertible, the reverse conversion is not tried.
                        var convertedValue2 = System.Convert.ChangeType(value2, value1.GetType());
                        if (Equals(value1, convertedValue2))
                        {
                            return true;
                        }
                    }
                    else if (value1 is IConvertible)
                    {
                        var convertedValue1 = System.Convert.ChangeType(value1, value2.GetType());
                        if (Equals(convertedValue1, value2))
                        {
                            return true;
                        }
                    }
                }
                catch (InvalidCastException)
                {
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }

            // Failed or throwing conversions end here as not equal, so comparing "abc" with 3
            // yields NotEqualValue instead of an exception.
            return false;
        }
    }
}
