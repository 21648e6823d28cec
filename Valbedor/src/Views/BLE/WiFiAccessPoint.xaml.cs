/*
 * Code-behind for a XAML page whose constructor just loads its compiled markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WiFiAccessPoint : ContentPage
    {
        public WiFiAccessPoint()
        {
            InitializeComponent();
        }
    }
}
