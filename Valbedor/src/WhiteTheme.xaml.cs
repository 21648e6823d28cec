/*
 * Code-behind for a XAML resource dictionary; the constructor loads its compiled resources.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WhiteTheme : ResourceDictionary
    {
        public WhiteTheme()
        {
            InitializeComponent();
        }
    }
}
