/*
 * A Xamarin.Forms page whose layout comes from XAML compiled at build time, with no code of its
 * own beyond loading it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Essentials;
using ControlBLE;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Wizard_Network : ContentPage
    {
        public Wizard_Network()
        {
            // Builds the controls declared in the page's XAML; this must run before any element
            // named there is used.
            InitializeComponent();
        }
    }
}
