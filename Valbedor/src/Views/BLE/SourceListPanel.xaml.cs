/*
 * Reusable Xamarin.Forms view; the constructor builds its XAML-declared layout.
 */
using Xamarin.Forms;

namespace Valbedor.Views.BLE
{
    public partial class SourceListPanel : ContentView
    {
        public SourceListPanel()
        {
            InitializeComponent();
        }
    }
}
