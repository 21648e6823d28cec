/*
 * Code-behind for a Xamarin.Forms content view whose layout is compiled from XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlManagerTopMenu : ContentView
    {
        public ControlManagerTopMenu()
        {
            // Builds the XAML-declared children; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
