/*
 * Code-behind for a XAML-defined content view; it only builds that XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OutputPanel : ContentView
	{
		public OutputPanel ()
		{
			InitializeComponent ();
		}
	}
}
