/*
 * WPF value converters for one-way bindings: two map a bool to a Visibility and two read device
 * flags. Every ConvertBack throws NotImplementedException, so a two-way binding through any of
 * them fails when it writes back.
 */
using System;
using System.Windows.Data;

namespace Eldelin {
    public class BoolToVisibilityHiddenConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxes the value directly, so a null or non-bool value throws. False gives Hidden,
            // which keeps the element's layout space.
            if ((bool)value)
                return System.Windows.Visibility.Visible;

            return System.Windows.Visibility.Hidden;
        }

        public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException ();
        }
    }

    public class BoolToVisibilityCollapsedConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((bool)value)
                return System.Windows.Visibility.Visible;

            // Collapsed, unlike Hidden, gives up the element's layout space.
            return System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException ();
        }
    }

    public class IsGoerConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the device's IsMainDevice flag as the bound value.
            return ((Dev) value).IsMainDevice;
        }

        public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException ();
        }
    }

    public class UpdateConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DeviceModel model = (DeviceModel)value;
            // True only for a main device that has an update flagged. Every other device gives
            // false.
            if (model.dev.IsMainDevice) {
                return model.updateAvaliable;
            }
            return false;
        }

        public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException ();
        }
    }
}
