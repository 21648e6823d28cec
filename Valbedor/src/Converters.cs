/*
 * Xamarin.Forms binding converters that turn values into display text or booleans and back. Each
 * converter stands alone, and bindings pick one by type. Null and unexpected input types are not
 * rejected: they fall to a fixed default such as false, "" or "Not Connected".
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Valbedor
{
    public class InvertBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-bool counts as false and gives true. Inversion undoes itself, so
            // ConvertBack repeats the same rule.
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }

    public class ValueToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null becomes "", so the bound text shows empty rather than nothing.
            return value?.ToString() ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class NullToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-null values pass through unchanged and are not turned into strings. Only null
            // becomes "".
            return value ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class IPToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A device with no address reports none or 0.0.0.0.
            var ip = value as string;
            // A non-string value, such as an address object, makes "as string" yield null and also
            // shows "Not Connected".
            return string.IsNullOrEmpty(ip) || ip == "0.0.0.0" ? "Not Connected" : ip;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class BoolToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? "On" : "Off";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching ignores case, so "on" or "ON" gives true. Null or any other text gives
            // false.
            return string.Equals(value as string, "On", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class OnOffToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This is the reverse of BoolToStringConverter, with the string on the source side.
            // ConvertBack writes lowercase "on" or "off".
            return string.Equals(value as string, "on", StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? "on" : "off";
        }
    }
}
