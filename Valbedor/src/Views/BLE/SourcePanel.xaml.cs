/*
 * Xamarin.Forms content view whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SourcePanel : ContentView
	{
		public SourcePanel()
		{
			// Builds the XAML-declared children.
			InitializeComponent();
		}
	}
}
