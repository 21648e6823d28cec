/*
 * Main content page whose layout is built from its paired XAML.
 */
using System.ComponentModel;

using Xamarin.Forms;
using Plugin.BLE.Abstractions;




using Xamarin.Essentials;
using ControlTCP;
using ControlBLE;

namespace Valbedor
{
    [DesignTimeVisible(false)]
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            // Must run before any named XAML element is used.
            InitializeComponent();
        }
    }
}
