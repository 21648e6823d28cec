/*
 * Code-behind for a Xamarin.Forms content view whose layout is defined in compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToastNotification : ContentView
    {
        public ToastNotification()
        {
            // Loads the XAML-defined elements into this view.
            InitializeComponent();
        }
    }
}
