/*
 * Shows the settings page and binds it to the control manager view model held in a field.
 */
using Xamarin.Forms;
using Valbedor.ViewModels;
using Xamarin.Forms.Xaml;
using Valbedor.Models;

namespace Valbedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        readonly ControlManagerViewModel vm = ControlManagerViewModel.Instance;
        public SettingsPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            // The binding context is set again every time the page appears, not in the
            // constructor.
            BindingContext = vm;
        }
    }
}
