using Valbedor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
    /// <summary>
    /// The devices found on the network; choosing one opens its configuration.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceManager : ContentPage
    {
        public DeviceManager()
        {
            InitializeComponent();
            BindingContext = NetworkDiscovery.Instance;
        }
    }
}
