/*
 * Code-behind for a XAML content view; the constructor only loads its compiled markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EthernetPanel : ContentView
    {
        public EthernetPanel()
        {
            InitializeComponent();
        }
    }
}
