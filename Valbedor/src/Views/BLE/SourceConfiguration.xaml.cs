/*
 * Xamarin.Forms page with layout defined in XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    public partial class SourceConfiguration : ContentPage
    {
        public SourceConfiguration()
        {
            // Loads the paired XAML layout.
            InitializeComponent();
        }
    }
}
