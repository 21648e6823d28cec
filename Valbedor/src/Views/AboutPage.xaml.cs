/*
 * Page whose bindings resolve against the shared ControlManagerViewModel.Instance, attached when
 * the page appears.
 */
using System.ComponentModel;

using Xamarin.Forms;


using Xamarin.Essentials;

using Valbedor.ViewModels;



namespace Valbedor.Views
{
    [DesignTimeVisible(false)]
    public partial class AboutPage : ContentPage
    {
        ControlManagerViewModel vm = ControlManagerViewModel.Instance;
        public AboutPage()
        {
            InitializeComponent();
        }
        protected override void OnAppearing()
        {
            // Set on each appearance rather than in the constructor, so the page has no binding
            // context until it first appears.
            BindingContext = vm;
        }
    }
}
