/*
 * Xamarin.Forms content view whose layout is compiled from its XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlAppSwitching : ContentView
    {
        public ControlAppSwitching()
        {
            // Builds the XAML-defined children; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
