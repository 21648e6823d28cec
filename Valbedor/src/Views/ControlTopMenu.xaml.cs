/*
 * Reusable Xamarin.Forms view whose content is declared in its paired XAML.
 */
using Xamarin.Forms;

namespace Valbedor.Views
{
    public partial class ControlTopMenu : ContentView
    {
        public ControlTopMenu()
        {
            // Loads the XAML layout, so named elements exist only after this.
            InitializeComponent();
        }
    }
}
