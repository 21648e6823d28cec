using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class VolumePanel : ContentView {
		/// <summary>
		/// Code-behind is empty; pickers and switch push changes through SetConfigCommand.
		/// </summary>
		public VolumePanel () {
			InitializeComponent ();
		}
	}
}
