using Valbedor.Model;

using Xamarin.Forms;

namespace Valbedor.Views
{
    public partial class ControlManager : ContentPage
    {
        /// <summary>
        /// Sets no BindingContext; the bound commands and flags come from elsewhere.
        /// </summary>
        public ControlManager()
        {
       
			// Builds the XAML tree, so named elements exist only after this call.
			InitializeComponent();
           
		}
	}
}
