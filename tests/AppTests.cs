using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PhoneHost;
using Valbedor;
using Valbedor.Models;
using Valbedor.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The app, started once on the phone host's platform (its own main thread, where
    /// TestPlatform runs work at once); it replaces TestPlatform for the rest of the run, so
    /// these tests run apart from and after the others.
    /// </summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    public class AppFixture
    {
        public readonly Phone Phone;

        public AppFixture()
        {
            // A new GUID per run gives an empty data folder, so no preferences or switches from
            // earlier runs are read back.
            var data = Path.Combine(Path.GetTempPath(), "valbedor-app-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PHONE_DATA", data);
            // Setting the variable to null removes it from the process, so a theme set in the test
            // runner's environment does not reach the app.
            Environment.SetEnvironmentVariable("PHONE_THEME", null);
            // One stand-in streamer in range, as the phone host has by default.
            Plugin.BLE.Radio.Instance.Streamers = Plugin.BLE.StandInStreamer.FromSetting(null);
            // IPNP on a port chosen at run time; zones announce to IO.LocalEndPoint.
            Eldelin.IPNP.IO.Port = 0;
            // The platform is set up as an iOS phone; the shortcut test depends on the iOS path,
            // where the app's own scheme is tried.
            Phone = Phone.Start(new PhonePlatform(Device.iOS, TargetIdiom.Phone));
        }
    }

    [Collection("App")]
    public class AppTests
    {
        readonly Phone phone;

        public AppTests(AppFixture fixture)
        {
            // xUnit builds a new AppTests for each test, so this reset runs before every test, on
            // the platform's thread through Invoke.
            phone = fixture.Phone;
            // Every test starts on the zone list with nothing open over it.
            phone.Platform.Invoke(() =>
            {
                // The loop ends only because each PopModalAsync takes the page off the stack
                // before Count is read again.
                while (phone.App.MainPage.Navigation.ModalStack.Count > 0)
                    phone.App.MainPage.Navigation.PopModalAsync();
                ((NavigationPage)phone.App.MainPage).PopToRootAsync();
                // Closes the top menu, which the shortcut test leaves open.
                ControlManagerViewModel.Instance.TopMenu_IsVisible = false;
            });
            // Opening the menu and tapping Zones puts the zone list back as the detail page when a
            // test left Settings or About there.
            phone.Do("menu");
            phone.Do("tap Zones");
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the time runs out (15 s gives about 150
        /// polls); the condition is read once more for the assert, so a timeout fails the test with
        /// an assertion rather than an exception.
        /// </summary>
        static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Console.SetOut is process-wide, which is why the collection disables parallel runs; the
        /// finally puts the old writer back even when the command throws, and only the text written
        /// during this one command is returned.
        /// </summary>
        string Launched(string command)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { phone.Do(command); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        [Fact]
        public void StartsOnTheZoneListWithTheMenu()
        {
            // The main page is a NavigationPage holding the master-detail shell, whose detail is a
            // second NavigationPage showing ControlManager.
            var root = (NavigationPage)phone.App.MainPage;
            var shell = Assert.IsType<RootMasterDetailPage>(root.CurrentPage);
            Assert.IsType<Valbedor.Views.ControlManager>(((NavigationPage)shell.Detail).CurrentPage);
            Assert.StartsWith("== ControlManager ==", phone.Screen());

            var menu = phone.Do("menu");
            Assert.Contains("item Zones", menu);
            Assert.Contains("item Settings", menu);
            Assert.Contains("item About", menu);
            Assert.Null(phone.Platform.LastError);
        }

        [Fact]
        public void ThemeSwitchesLiveBetweenDarkLightAndDevice()
        {
            phone.Do("menu");
            phone.Do("tap Settings");
            // Waits until the Settings screen lists the Dark choice before tapping it.
            WaitFor(() => phone.Screen().Contains("Dark"));
            // The Settings page is fetched once; Background then reads its colour on the platform
            // thread after each tap, so each assert sees the live value.
            var page = phone.Platform.Invoke(() => ((NavigationPage)((MasterDetailPage)((NavigationPage)phone.App.MainPage).CurrentPage).Detail).CurrentPage);
            Color Background() => phone.Platform.Invoke(() => page.BackgroundColor);

            phone.Do("tap Dark");
            Assert.Equal(Color.FromHex("#010101"), Background());
            Assert.True(SettingsViewModel.Instance.DarkTheme);
            phone.Do("tap Light");
            Assert.Equal(Color.FromHex("#FFFFFF"), Background());

            // "Use Device Theme" follows the phone's own theme, also when it changes later.
            phone.Do("theme dark");
            phone.Do("tap Use Device Theme");
            Assert.Equal(Color.FromHex("#010101"), Background());
            phone.Do("theme light");
            Assert.Equal(Color.FromHex("#FFFFFF"), Background());
            Assert.Equal("Device", Preferences.Get("ThemeSetting", ""));
            // After several switches exactly one merged dictionary is left, so each switch
            // replaces the theme dictionary instead of adding one.
            Assert.Single(phone.App.Resources.MergedDictionaries);
        }

        [Fact]
        public void AboutShowsVersionAndBuild()
        {
            phone.Do("menu");
            var about = phone.Do("tap About");
            Assert.StartsWith("== About ==", about);
            Assert.Contains($"{AppInfo.VersionString} Build: {AppInfo.BuildString}", about);
            // Learn More opens a link; Launched picks up the host's "would open" line for it.
            Assert.Contains("would open https://www.spotify.com/connect/", Launched("tap Learn More"));
        }

        [Fact]
        public void ShortcutsAreEditedIntoPreferencesAndOpenedByTheLauncher()
        {
            // The dots icon opens the top menu that holds Edit Shortcuts and the shortcut icons.
            phone.Do("tap Dots_Black.png");
            Assert.StartsWith("== App URLs ==", phone.Do("tap Edit Shortcuts"));
            // Fields 1 and 2 are the first shortcut's name and URL; typing stores them at once
            // under appURLName_1 and appURL_1.
            phone.Do("type 1 Radio");
            phone.Do("type 2 http://127.0.0.1:8080/radio");
            Assert.Equal("Radio", Preferences.Get("appURLName_1", ""));
            Assert.Equal("http://127.0.0.1:8080/radio", Preferences.Get("appURL_1", ""));

            // Back on the zone list the top menu, still open, holds the new shortcut.
            Assert.Contains("Radio", phone.Do("back"));
            Assert.Contains("would open http://127.0.0.1:8080/radio", Launched("tap URL1.png"));
            // Nothing is installed on the stand-in phone: on iOS the app's own scheme is tried.
            if (!phone.Screen().Contains("Spotify_Icon.png"))
                phone.Do("tap Dots_Black.png");
            Assert.Contains("would open spotify://", Launched("tap Spotify_Icon.png"));
        }

        [Fact]
        public void SleepDropsTheStreamerAndResumeRestoresIt()
        {
            var ble = ControlManagerViewModel.Instance.BLE;
            WaitFor(() => ble.ControlList.Count == 1);
            var id = ble.ControlList[0].currentDevice.Id;

            // Sleep must empty both the shown list and the connected list while keeping the Id
            // among the saved ones, and resume must bring back that same device.
            phone.Do("sleep");
            Assert.Empty(ble.ControlList);
            Assert.Empty(DeviceConnections.BLE_connectedList);
            Assert.Contains(id, DeviceConnections.BLE_SavedControlList);

            phone.Do("resume");
            WaitFor(() => ble.ControlList.Count == 1 && ble.ControlList[0].currentDevice.Id == id);
        }

        [Fact]
        public void DiscoverySwitchesAreKeptAcrossARestart()
        {
            // Two runs of the phone host program on one data folder.
            var data = Path.Combine(Path.GetTempPath(), "valbedor-restart-" + Guid.NewGuid().ToString("N"));
            // Starts PhoneHost.dll from the test output folder, writes the commands plus quit and
            // closes standard input so the host reaches the end of its input; all output is read
            // before WaitForExit so a full pipe cannot stall the child.
            string Run(string commands)
            {
                var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PhoneHost.dll"))
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                start.Environment["PHONE_DATA"] = data;
                start.Environment["PHONE_IPNP_ADDRESS"] = "127.0.0.3";
                using (var host = Process.Start(start))
                {
                    host.StandardInput.Write(commands + "\nquit\n");
                    host.StandardInput.Close();
                    var output = host.StandardOutput.ReadToEnd();
                    host.WaitForExit();
                    return output;
                }
            }
            // The first run turns switches 1 and 3 off; the second only opens Settings and reads
            // them back.
            var first = Run("menu\ntap Settings\ntoggle 1\ntoggle 3");
            Assert.Contains("[1] switch off", first);
            var second = Run("menu\ntap Settings");
            // Only the text from the last Settings header on is checked, so earlier screens in the
            // output cannot satisfy the asserts; switch 2, untouched, stays on.
            var settings = second.Substring(second.LastIndexOf("== Settings =="));
            Assert.Contains("[1] switch off", settings);
            Assert.Contains("[2] switch on", settings);
            Assert.Contains("[3] switch off", settings);
        }
    
        [Fact]
        public void EveryPageOpens()
        {
            // Each page built as the app builds it, shown over the zone list and read from the
            // screen; the device traffic of the pages is left to the BLE and TCP jobs.
            var cm = ControlManagerViewModel.Instance;
            WaitFor(() => cm.BLE.ControlList.Count == 1);
            var streamer = cm.BLE.ControlList[0];
            var zone = new Valbedor.ViewModels.ControlViewModel { Control = new ControlItem { Client = new ControlTCP.Base(), IPAddress = "127.0.0.1" } };
            var ble = new Valbedor.ViewModels.ControlBLE.ControlViewModel { Control = streamer };
            var config = new Valbedor.ViewModels.ControlBLE.ConfigurationViewModel { Control = streamer };
            var wizard = new Valbedor.ViewModels.ControlBLE.WizardViewModel { Control = streamer };
            // Each page is a factory so that it is built inside Platform.Invoke, on the platform's
            // thread, not on the test thread.
            var pages = new Func<Page>[]
            {
                () => new Valbedor.Views.ZonesList { BindingContext = cm },
                () => new Valbedor.Views.ControlTabPage(zone),
                () => new Valbedor.Views.Control { BindingContext = zone },
                () => new Valbedor.Views.Menus { BindingContext = zone },
                () => new Valbedor.Views.MSR { BindingContext = zone },
                () => new Valbedor.Views.Development { BindingContext = zone },
                () => new Valbedor.Views.ControlWebView("http://127.0.0.1"),
                () => new Valbedor.Views.DeviceConfiguration(),
                () => new Valbedor.Views.Connecting(),
                () => new Valbedor.Views.BLE.Control { BindingContext = ble },
                () => new Valbedor.Views.BLE.BluetoothPairedDevices { BindingContext = new Valbedor.ViewModels.ControlBLE.BluetoothViewModel() },
                () => new Valbedor.Views.BLE.Configuration { BindingContext = config },
                () => new Valbedor.Views.BLE.WiFiAccessPoint { BindingContext = new Valbedor.ViewModels.ControlBLE.WiFiAccessPointViewModel() },
                () => new Valbedor.Views.BLE.WPSEnabled { BindingContext = new Valbedor.ViewModels.ControlBLE.WPSEnabledViewModel() },
                () => new Valbedor.Views.BLE.StaticIP { BindingContext = config },
                () => new Valbedor.Views.BLE.Update { BindingContext = new UpdateViewModel() },
                () => new Valbedor.Views.BLE.SourceConfiguration { BindingContext = config },
                () => new Valbedor.Views.BLE.WizardMain { BindingContext = wizard },
                () => new Valbedor.Views.BLE.Wizard_Connections { BindingContext = wizard },
                () => new Valbedor.Views.BLE.Wizard_DeviceName { BindingContext = wizard },
                () => new Valbedor.Views.BLE.Wizard_Output { BindingContext = wizard },
                () => new Valbedor.Views.BLE.Wizard_Network { BindingContext = wizard },
                () => new Valbedor.Views.BLE.Wizard_Ethernet { BindingContext = wizard },
                () => new Valbedor.Views.BLE.Wizard_WiFi { BindingContext = wizard },
                () => new Valbedor.Views.BLE.Wizard_Complete { BindingContext = wizard },
            };
            foreach (var build in pages)
            {
                var page = phone.Platform.Invoke(build);
                phone.Platform.Invoke(() => phone.App.MainPage.Navigation.PushAsync(page));
                // Every page is expected to print a "==" header on the screen.
                Assert.Contains("==", phone.Screen());
                var shown = phone.Shown;
                // The shown page is either the pushed page itself or a page directly inside it.
                Assert.True(shown == page || shown.Parent == page);
                Assert.Null(phone.Platform.LastError);
                // Back pops the page so the next one is pushed over the zone list again.
                phone.Do("back");
            }
        }
    }
}
