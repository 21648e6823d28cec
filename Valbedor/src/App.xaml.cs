using System.IO;
using Valbedor.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

// Every XAML file is compiled, so a wrong type, property or handler name fails the build.
[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace Valbedor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        static ZonesDatabase database;

        /// <summary>
        /// The saved manual zones, opened on first use (ControlManagerViewModel reads it as it is
        /// created).
        /// </summary>
        public static ZonesDatabase Database =>
            database ?? (database = new ZonesDatabase(Path.Combine(FileSystem.AppDataDirectory, "Zones.db3")));

        public App()
        {
            InitializeComponent();
            // Pages read theme colours as static resources when they are built, so the theme comes
            // first; a change of the device's theme is followed when the setting says "Device".
            SettingsViewModel.Instance.SetTheme();
            RequestedThemeChanged += (s, e) => SettingsViewModel.Instance.SetTheme();
            // The outer NavigationPage carries every pushed page above the menu and zone list.
            MainPage = new NavigationPage(new RootMasterDetailPage());
        }

        protected override void OnStart()
        {
            NetworkDiscovery.Instance.Init();
        }

        protected override void OnSleep()
        {
            ControlManagerViewModel.Instance.DisconnectAll();
        }

        protected override void OnResume()
        {
            ControlManagerViewModel.Instance.ResumeConnections();
        }
    }
}
