/*
 * Builds a resource dictionary whose entries are defined in its paired XAML.
 */
using Plugin.BLE.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkTheme : ResourceDictionary
    {
        public DarkTheme()
        {
            // Without this call the dictionary has no entries.
            InitializeComponent();
        }
    }
}
