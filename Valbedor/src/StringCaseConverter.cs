/*
 * Binding converter that upper-cases the string form of a value using the current culture's rules,
 * since ToUpper is called without arguments. It returns null for null, and converting back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Valbedor
{
    public class StringCaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? null : value.ToString().ToUpper();
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
