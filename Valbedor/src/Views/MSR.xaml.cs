/*
 * Code-behind for a Xamarin.Forms content page whose compiled XAML layout the constructor loads.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MSR : ContentPage
    {
        double width;
        double height;

        public MSR()
        {
            InitializeComponent();
        }
    }
}
