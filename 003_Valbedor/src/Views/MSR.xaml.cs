using Xamarin.Forms;

namespace Valbedor.Views
{
    public partial class MSR : ContentPage
    {
        double width;
        double height;

        public MSR()
        {
            // Builds the XAML-declared controls; they are null before this call.
            InitializeComponent();
        }
    }
}
