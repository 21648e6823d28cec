/*
 * Code-behind for a Xamarin.Forms view whose XAML layout is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlTransport : ContentView
    {
        #region Constructors

        public ControlTransport ()
		{
			// Builds the children declared in XAML; named elements stay null until this runs.
			InitializeComponent ();
        }
 
		#endregion
   }
}
