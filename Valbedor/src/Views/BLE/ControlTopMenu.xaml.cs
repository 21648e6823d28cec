/*
 * Builds this view from its XAML markup and exposes its bluetoothDeviceList element to callers.
 */
using System.Runtime.CompilerServices;
using Plugin.BLE.Abstractions.Exceptions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE {
    public partial class ControlTopMenu
        : ContentView {
        public ContentView BluetoothDeviceList
        {
            get { return bluetoothDeviceList; }
        }

        public ControlTopMenu() {
            // Loads the markup first, so bluetoothDeviceList is set before the property is read.
            InitializeComponent();
        }
    }
}
