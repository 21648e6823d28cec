/*
 * A Xamarin.Forms page bound to the shared discovery view model, which runs that model's
 * close-config command whenever the page leaves the screen.
 */
using Valbedor.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceConfiguration : ContentPage
    {
        private DiscoveryViewModel vm = NetworkDiscovery.Instance;
        public DeviceConfiguration()
        {
            InitializeComponent();
            // Bindings read the shared NetworkDiscovery.Instance, the same object vm holds.
            BindingContext = NetworkDiscovery.Instance;
        }

        protected override async void OnAppearing() {
        }

        /// <summary>
        /// This fires on any disappearance, including navigating onward, and the command is skipped
        /// when CanExecute refuses.
        /// </summary>
        protected override async void OnDisappearing() {
            if (vm != null && vm.CloseConfigCommand.CanExecute(null)) {
                vm.CloseConfigCommand.Execute(null);
            }
        }
    }
}
