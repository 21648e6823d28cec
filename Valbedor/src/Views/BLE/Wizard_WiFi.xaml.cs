/*
 * Xamarin.Forms page with no logic of its own; its content comes from compiled XAML.
 */
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Wizard_WiFi : ContentPage
	{
		public Wizard_WiFi ()
		{
			// Builds the XAML-declared controls, which stay null until this runs.
			InitializeComponent ();
		}
	}
}
