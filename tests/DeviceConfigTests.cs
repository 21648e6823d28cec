/*
 * Drives the app through Phone's text commands and screen dumps against Zone devices on their own
 * loopback addresses, and checks both the screen and what each zone stores. xUnit makes a new
 * instance per test while the Phone from AppFixture is shared across the collection, so the
 * constructor first resets navigation and opens Devices. Each test starts its zone, waits for it
 * in the list, opens it with Open and stops the zone in finally.
 */
using System;
using System.Linq;
using System.Threading;
using PhoneHost;
using Valbedor.ViewModels;
using Xamarin.Forms;
using Xunit;
using ZoneDevice;

namespace Tests
{
    /// <summary>
    /// The device list and DeviceConfiguration, from the app's menu, against stand-in
    /// zones announcing to the app's IPNP on loopback.
    /// </summary>
    [Collection("App")]
    public class DeviceConfigTests
    {
        readonly Phone phone;

        public DeviceConfigTests(AppFixture fixture)
        {
            phone = fixture.Phone;
            // PopToRootAsync runs through the platform's Invoke, so each test starts from the root
            // page whatever an earlier test left open.
            phone.Platform.Invoke(() => ((NavigationPage)phone.App.MainPage).PopToRootAsync());
            phone.Do("menu");
            phone.Do("tap Devices");
        }

        static Zone StartZone(string address, string type)
        {
            // AnnounceTo is the app's own IPNP endpoint, so the zone's announcements reach the
            // app; Model and Type both take type.
            var zone = new Zone(new ZoneSettings
            {
                Address = address, Port = 0, IpnpPort = 0, Model = type, Type = type, Name = "Test",
                AnnounceTo = Eldelin.IPNP.IO.LocalEndPoint.ToString(),
            });
            zone.Start();
            return zone;
        }

        static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            // Polls every 100 ms until the condition holds or the deadline passes, then asserts
            // once more so a timeout fails the test; the default 15 s allows about 150 polls.
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>Opens the device at address from the list and waits for its values.</summary>
        string Open(string address)
        {
            WaitFor(() => phone.Screen().Contains(address));
            phone.Do("tap " + address);
            // Waits for discovery to finish reading the device's values, so the returned screen
            // holds them.
            WaitFor(() => !NetworkDiscovery.Instance.IsGetting);
            return phone.Screen();
        }

        string Alert(string expected)
        {
            WaitFor(() => phone.Screen().Contains("alert: " + expected));
            var screen = phone.Screen();
            phone.Do("answer OK");
            return screen;
        }

        [Fact]
        public void SoloIsReadStoredAfterTheDeviceValidatesAndReadBack()
        {
            var zone = StartZone("127.0.12.1", "Solo");
            try
            {
                var screen = Open("127.0.12.1");
                Assert.StartsWith("== Configuration ==", screen);
                Assert.Contains("[2] entry : 127.0.12.1", screen);
                Assert.Contains("[3] entry : 255.0.0.0", screen);
                Assert.Contains("[8] switch off", screen);

                // A value the device refuses is shown as an error and nothing is stored.
                phone.Do("toggle 1");
                phone.Do("type 2 127.0.12.300");
                phone.Do("toggle 8");
                phone.Do("tap Save");
                Assert.Contains("[2] entry : 127.0.12.300", Alert("Error Saving Configuration"));
                Assert.Equal("127.0.12.1", zone.Config["ip"]);
                Assert.Equal("0", zone.Config["enable_force1x"]);

                phone.Do("type 2 127.0.12.9");
                phone.Do("tap Save");
                Alert("Settings Saved");
                // A successful save returns the app to the device list, after which the zone holds
                // the new ip, dhcp 0 and enable_force1x 1.
                WaitFor(() => phone.Screen().StartsWith("== Devices =="));
                Assert.Equal("127.0.12.9", zone.Config["ip"]);
                Assert.Equal("0", zone.Config["dhcp"]);
                Assert.Equal("1", zone.Config["enable_force1x"]);

                screen = Open("127.0.12.1");
                Assert.Contains("[1] switch off", screen);
                Assert.Contains("[2] entry : 127.0.12.9", screen);
                Assert.Contains("[8] switch on", screen);
            }
            finally
            {
                zone.Stop();
            }
        }

        [Fact]
        public void ListShowsID40WhoseWebPageOpensAndShutdownTakesItAway()
        {
            var zone = StartZone("127.0.12.2", "ID40");
            try
            {
                // The list line carries ID40, then ID40 with the zone's Name Test, then the
                // address and the zone's serial.
                WaitFor(() => phone.Screen().Contains($"item ID40 | ID40 Test | 127.0.12.2 | {zone.Settings.Serial}"));
                var screen = Open("127.0.12.2");
                Assert.Contains("[2] entry : 127.0.12.2", screen);
                Assert.DoesNotContain("AUDIO", screen);

                phone.Do("tap Web Configuration");
                var web = phone.Shown;
                Assert.Equal("ID40 Configuration", web.Title);
                // The URL is read, on the platform's Invoke, from the first WebView in the page's
                // Grid, and is the device's address over http.
                Assert.Equal("http://127.0.12.2", phone.Platform.Invoke(() => ((UrlWebViewSource)((Grid)((ContentPage)web).Content).Children.OfType<WebView>().First().Source).Url));
                phone.Do("back");

                Open("127.0.12.2");
                phone.Do("tap Shutdown");
                // The stand-in stops announcing; the list lets it go after the tracker's timeout.
                WaitFor(() => !phone.Screen().Contains("127.0.12.2"), 20);
                Assert.Null(phone.Platform.LastError);
            }
            finally
            {
                zone.Stop();
            }
        }
    }
}
