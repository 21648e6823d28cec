/*
 * Code-behind for a Xamarin.Forms page that builds its compiled XAML layout when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ControlBLE;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Update : ContentPage
    {
        public Update()
        {
            // Creates the controls the XAML declares, so they exist before the page shows.
            InitializeComponent();
        }
    }
}
