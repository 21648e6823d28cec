/*
 * A Xamarin.Forms content view whose layout is defined entirely by its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ToastNotification : ContentView
	{
		public ToastNotification ()
		{
			// Builds the XAML-declared children; without this call the view renders empty.
			InitializeComponent ();
		}
	}
}
