using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
    /// <summary>
    /// The side menu: each item names the page RootMasterDetailPage shows as its detail.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterPage : ContentPage
    {
        public ListView ListView => listView;

        public MasterPage()
        {
            InitializeComponent();
        }
    }
}
