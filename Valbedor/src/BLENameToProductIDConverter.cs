/*
 * Binding converter that reduces a name string to a short code by its prefix. Text starting with
 * "210" gives "210", and text starting with "B12" or "BTR" gives "B12". Any other value passes
 * through as its string form, and null is returned unchanged. Converting back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Valbedor
{
    public class BLENameToProductIDConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                string returnValue;
                string cliQueryValue = value.ToString();
                
                // The checks run in order and the first matching prefix wins. For example, "BTR-4"
                // gives "B12", while "b12" stays "b12" because StartsWith here is case-sensitive.
                if (cliQueryValue.StartsWith("210")) returnValue = "210"; 
                else
                if (cliQueryValue.StartsWith("B12")) returnValue = "B12";
                else
                if (cliQueryValue.StartsWith("BTR")) returnValue = "B12";
                else
                    returnValue = value.ToString();
                return returnValue;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
