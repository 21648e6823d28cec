using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using PhoneHost;
using Valbedor;
using Valbedor.Models;
using Valbedor.ViewModels;
using Xamarin.Forms;
using Xunit;
using ZoneDevice;

namespace Tests
{
    /// <summary>
    /// The network jobs from the phone host against stand-in zones, each on its own loopback
    /// address (TCP 9014 there, IPNP to the app on 127.0.0.1): run with the other app tests.
    /// </summary>
    [Collection("App")]
    public class NetworkTests : IDisposable
    {
        readonly Phone phone;
        readonly ConcurrentQueue<Zone> zones = new ConcurrentQueue<Zone>();
        readonly ConcurrentQueue<string> sent = new ConcurrentQueue<string>();

        public NetworkTests(AppFixture fixture)
        {
            phone = fixture.Phone;
            phone.Platform.Invoke(() =>
            {
                while (phone.App.MainPage.Navigation.ModalStack.Count > 0)
                    phone.App.MainPage.Navigation.PopModalAsync();
                ((NavigationPage)phone.App.MainPage).PopToRootAsync();
                ControlManagerViewModel.Instance.TopMenu_IsVisible = false;
            });
            phone.Do("menu");
            phone.Do("tap Zones");
            ControlTCP.Base.SentEvent += Sent;
        }

        public void Dispose()
        {
            ControlTCP.Base.SentEvent -= Sent;
            foreach (var zone in zones)
                zone.Stop();
            WaitFor(() => Tcp.ControlList.Count == 0);
        }

        void Sent(object sender, string line) => sent.Enqueue(line);

        static TCP_ConnectionManager Tcp => ControlManagerViewModel.Instance.TCP;

        Zone Start(string address, string name, string model = "251", string type = "Solo", string version = "1.2")
        {
            var zone = new Zone(new ZoneSettings { Address = address, Name = name, Model = model, Type = type, Version = version, AnnounceSeconds = 1 });
            zone.Start();
            zones.Enqueue(zone);
            return zone;
        }

        ControlItem Connected(string address)
        {
            ControlItem item = null;
            WaitFor(() => (item = phone.Platform.Invoke(() => Tcp.ControlList.FirstOrDefault(c => c.IPAddress == address))) != null);
            return item;
        }

        static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>Waits until the app has sent the line and the screen shows the text.</summary>
        string Shows(string line, string text)
        {
            WaitFor(() => sent.Contains(line));
            string screen = null;
            WaitFor(() => (screen = phone.Screen()).Contains(text), 5);
            return screen;
        }

        [Fact]
        public void FoundZonesOfSupportedModelsAreConnectedAndStoppedOnesLeave()
        {
            var lounge = Start("127.0.0.2", "Lounge");
            Start("127.0.0.3", "Old Panel", model: "ID41", version: "1.0");
            var item = Connected("127.0.0.2");
            Assert.Equal("Lounge", item.Client.FeedbackStatus.FeedbackModel.ZoneName);
            Assert.Equal("251 Powered Zone Controller", item.Client.FeedbackStatus.FeedbackModel.Product);
            Assert.Contains("Lounge", phone.Screen());

            // The ID41 before display version 1.1 is found, but not connected.
            WaitFor(() => NetworkDiscovery.Instance.DeviceList.Any(d => d.IP.ToString() == "127.0.0.3"));
            Thread.Sleep(1500);
            Assert.DoesNotContain(DeviceConnections.TCP_connectedList, c => c.IPAddress == "127.0.0.3");

            lounge.Stop();
            WaitFor(() => Tcp.ControlList.Count == 0);
            Assert.DoesNotContain("Lounge", phone.Screen());
            Assert.Null(phone.Platform.LastError);
        }

        [Fact]
        public void TheZoneCardShowsAndControlsTheZone()
        {
            var zone = Start("127.0.0.4", "Kitchen");
            Connected("127.0.0.4");
            var screen = phone.Screen();
            Assert.Contains("Kitchen", screen);
            Assert.Contains("CD", screen);
            Assert.Contains("30", screen);

            phone.Do("tap VolUp.png");
            Shows("#MSR VP", "31");
            phone.Do("tap MuteUp.png");
            Shows("#MSR MU", "Mute");
            phone.Do("tap MuteUp.png");
            phone.Do("tap VolDown.png");
            Shows("#MSR VM", "30");
            phone.Do("set slider 0.5");
            Shows("#SVN 50", "50");
            Assert.Equal(50, zone.Volume);

            phone.Do("tap SourceUp.png");
            phone.Do("tap Radio");
            Shows("#MSR RD", "Radio");
            Assert.Equal(1, zone.Source);

            phone.Do("tap Standby.png");
            Shows("#MSR SB", "Standby");
            Assert.True(zone.Standby);
            // In standby the volume keys open the source choice; a source wakes the zone.
            phone.Do("tap VolUp.png");
            phone.Do("tap PVR");
            Shows("#MSR V1", "PVR");
            Assert.False(zone.Standby);

            phone.Do("tap More.png");
            WaitFor(() => phone.Platform.Invoke(() => ((NavigationPage)phone.App.MainPage).CurrentPage) is Valbedor.Views.ControlTabPage);
            Assert.Null(phone.Platform.LastError);
        }
    }
}
