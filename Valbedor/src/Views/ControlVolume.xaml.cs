/*
 * Code-behind for a reusable view whose layout is compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ControlVolume : ContentView
	{
		public ControlVolume ()
		{
			// Builds the child elements declared in the XAML.
			InitializeComponent ();
		}
	}
}
