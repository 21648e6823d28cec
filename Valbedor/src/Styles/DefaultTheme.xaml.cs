/*
 * Resource dictionary whose entries come from its companion XAML, compiled at build time and
 * loaded by the constructor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class DefaultTheme : ResourceDictionary
    {
        public DefaultTheme()
        {
            InitializeComponent();
        }
    }
}
