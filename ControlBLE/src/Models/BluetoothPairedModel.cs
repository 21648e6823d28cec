/*
 * Bindable address, friendly name and connection flag for one paired device, filled by
 * BluetoothDevicesModel from "?BPL" rows and BDC messages. Setters notify only on change, and
 * IsBusy is inherited from BaseViewModel.
 */
using MvvmHelpers;
using Xamarin.Forms;

namespace ControlBLE.Models
{
    public class BluetoothPairedModel : BaseViewModel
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
        bool isConnected;
        public bool IsConnected
        {
            get => isConnected;
            set => SetProperty(ref isConnected, value);
        }
    }
}
