/*
 * Code-behind for a Xamarin.Forms view; the constructor loads its XAML layout.
 */
using SkiaSharp;
using Xamarin.Forms;

namespace Valbedor.Views.BLE
{
    public partial class BluetoothList : ContentView
    {

        public BluetoothList()
        {
            InitializeComponent();
        }

	}
}
