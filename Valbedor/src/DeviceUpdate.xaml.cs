/*
 * Shows the build number of a pending device update and hides the back button once its view model
 * reports a reboot. The constructor binds the model, then OnAppearing reads the build and
 * subscribes to its property changes.
 */
using System.ComponentModel;
using Valbedor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Valbedor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceUpdate : ContentPage
    {

        DiscoveryBase vm = new DiscoveryBase();

        public DeviceUpdate()
        {

            InitializeComponent();

            // All XAML bindings read the older discovery view model, which holds the update state.
            BindingContext = vm;

        }


        protected async override void OnAppearing()
        {
            // This is the instance the constructor bound, unless BindingContext has since been
            // replaced.
            var vm = (DiscoveryBase)BindingContext;

            lbl_build.Text = "Build " + vm.updateConfig.MatchVersionBelow.ToString();


            vm.PropertyChanged += Vm_PropertyChanged;
        }

        void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property name is matched as a string, so renaming the property stops this from
            // matching.
            if (e.PropertyName == "IsRebooting")
            {
                if (vm.IsRebooting)
                {
                    // Nothing here shows the back button again if IsRebooting later turns false.
                    NavigationPage.SetHasBackButton(this, false);
                }
                
            }
        }
    }
}
