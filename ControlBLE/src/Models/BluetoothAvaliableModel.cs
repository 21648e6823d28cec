/*
 * Bindable address and friendly-name pair; each setter goes through SetProperty, so
 * PropertyChanged fires only on a real change.
 */
using MvvmHelpers;
using Xamarin.Forms;

namespace ControlBLE.Models
{
    public class BluetoothAvaliableModel : BaseViewModel
    {
        string address;
        public string Address
        {
            get => address;
            set => SetProperty(ref address, value);
        }
        string friendlyName;
        public string FriendlyName
        {
            get => friendlyName;
            set => SetProperty(ref friendlyName, value);
        }
    }
}
