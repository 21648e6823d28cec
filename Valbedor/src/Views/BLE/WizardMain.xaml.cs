/*
 * Shows a page with no navigation bar or back button, then loads its XAML layout.
 */
using Xamarin.Forms;

namespace Valbedor.Views.BLE
{
    public partial class WizardMain : ContentPage
    {
        public WizardMain()
        {
            // These attached settings only take effect when a NavigationPage hosts this page.
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            InitializeComponent();
        }
    }
}
