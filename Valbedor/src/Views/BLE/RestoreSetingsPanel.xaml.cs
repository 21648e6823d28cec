/*
 * Code-behind for a XAML content view; construction only loads its compiled markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RestoreSetingsPanel : ContentView
    {
        public RestoreSetingsPanel()
        {
            InitializeComponent();
        }
    }
}
