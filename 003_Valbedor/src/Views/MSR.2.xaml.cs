using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MSR : ContentPage
	{
		/// <summary>
		/// Loads the compiled XAML layout; the class name MSR must match the x:Class attribute of
		/// its markup.
		/// </summary>
		public MSR()
		{
			InitializeComponent();

		}
	}
}
