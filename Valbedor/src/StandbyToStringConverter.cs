/*
 * Binding converter that replaces a value whose string form is exactly "." with the text "SELECT A
 * SOURCE". Every other value, including null, passes through unchanged. Converting back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Valbedor
{
    public class StandbyToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        { 
            if (value != null)
            {
                // The same "." value makes CircleProgress ignore touches, so the label and gauge
                // agree.
                if (value.ToString() == ".")
                {
                    value = "SELECT A SOURCE";
                    return value;
                } 
                return value;
            }
            return value; 
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
