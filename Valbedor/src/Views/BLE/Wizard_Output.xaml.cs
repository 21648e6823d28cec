/*
 * Code-behind for a Xamarin.Forms page whose content is declared in XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    public partial class Wizard_Output : ContentPage
    {
        public Wizard_Output()
        {
            // Builds the XAML-defined layout; named controls stay null until this runs.
            InitializeComponent();
        }
    }
}
