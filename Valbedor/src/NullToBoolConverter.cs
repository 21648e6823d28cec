/*
 * Binding converter that maps a value to a boolean by a null check alone. Null gives false, and
 * anything else gives true, including an empty string or zero. Converting back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Valbedor
{
    public class NullToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        { 
            if (value == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
