using Valbedor.Utility;
using Valbedor.ViewModels.ControlBLE;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SourcePanel : ContentView
    {
        /// <summary>
        /// Panel's layout and bindings are defined in the paired XAML file.
        /// </summary>
        public SourcePanel()
        {
            // Must run before any XAML-named element is accessed, else those fields are null.
            InitializeComponent();
        }
    }
}
