/*
 * Defines a Xamarin.Forms content view whose constructor only calls InitializeComponent.
 */
using Xamarin.Forms;

using Valbedor;

namespace Valbedor.Views
{
    public partial class SourceListPanel : ContentView
    {
        public SourceListPanel()
        {
            InitializeComponent();
        }
    }
}
