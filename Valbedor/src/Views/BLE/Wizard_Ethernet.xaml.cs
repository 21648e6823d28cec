/*
 * Page that builds its layout from compiled XAML and plays the animationEthernet element whenever
 * it appears.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Valbedor.Views.BLE
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Wizard_Ethernet : ContentPage
	{
		public Wizard_Ethernet()
		{
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
			// animationEthernet exists only after InitializeComponent has run in the constructor.
			animationEthernet.Play();
		}
    }
}
