using System;
using System.Linq;
using System.Threading;
using Plugin.BLE;
using PhoneHost;
using Valbedor;
using Valbedor.Models;
using Valbedor.ViewModels;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Bluetooth jobs, as a user does them on the phone host against the stand-in streamers:
    /// through the app's pages, view models and ControlBLE down to the streamer.
    /// </summary>
    [Collection("App")]
    public class BluetoothJobsTests
    {
        readonly Phone phone;
        static ControlManagerViewModel Manager => ControlManagerViewModel.Instance;

        public BluetoothJobsTests(AppFixture fixture)
        {
            phone = fixture.Phone;
            phone.Platform.Invoke(() =>
            {
                while (phone.App.MainPage.Navigation.ModalStack.Count > 0)
                    phone.App.MainPage.Navigation.PopModalAsync();
                ((NavigationPage)phone.App.MainPage).PopToRootAsync();
                Manager.TopMenu_IsVisible = false;
            });
            phone.Do("menu");
            phone.Do("tap Zones");
        }

        void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(50);
            Assert.True(condition(), phone.Screen());
        }

        /// <summary>The one streamer connected on the zone list, and its stand-in.</summary>
        ControlBLE.Base Connected(out StandInStreamer streamer)
        {
            WaitFor(() => Manager.BLE.ControlList.Count == 1);
            var control = Manager.BLE.ControlList[0];
            streamer = Radio.Instance.Streamers.Single(s => s.Id == control.currentDevice.Id);
            WaitFor(() => phone.Screen().Contains("VolUp.png"));
            return control;
        }

        void Received(StandInStreamer streamer, string line) => WaitFor(() => { lock (streamer.Received) return streamer.Received.Contains(line); }, 6);

        string Page() => phone.Screen().Split('\n')[0].Trim();

        [Fact]
        public void ZoneListCardsControlAConnectedStreamer()
        {
            var control = Connected(out var streamer);
            var model = control.ControlModel;
            int volume = int.Parse(model.Volume);

            phone.Do("tap VolUp.png");
            WaitFor(() => model.Volume == (volume + 1).ToString());
            phone.Do("tap VolDown.png");
            WaitFor(() => model.Volume == volume.ToString());
            phone.Do("set slider 0.3");
            WaitFor(() => model.Volume == "30");
            Received(streamer, "#SVN 30");

            // The legend opens the card's source list; a source closes it.
            Assert.Contains("button Game", phone.Do("tap " + model.Legend));
            var card = phone.Do("tap Sat");
            WaitFor(() => model.Legend == "Sat");
            Assert.DoesNotContain("button Game", card);

            phone.Do("tap MuteUp.png");
            WaitFor(() => model.Mute);
            phone.Do("tap MuteUp.png");
            WaitFor(() => !model.Mute);
            phone.Do("tap Standby.png");
            WaitFor(() => model.Standby && phone.Screen().Contains("  ."));
            phone.Do("tap Standby.png");
            WaitFor(() => !model.Standby);
            Assert.Null(phone.Platform.LastError);

            // The ways into the remote and into the setup wizard.
            phone.Do("tap More.png");
            WaitFor(() => Page() == "== Control ==");
            phone.Do("back");
            phone.Do("tap Setup");
            WaitFor(() => Page() == "== WizardMain ==");
        }

        [Fact]
        public void ScanFindsStreamersAndConnectsOrListsThem()
        {
            Connected(out _);
            var fixtureStreamers = Radio.Instance.Streamers;
            var lounge = new StandInStreamer("210", "210 Lounge", -50);
            var garden = new StandInStreamer("B12", "B12 Garden", -90);
            var den = new StandInStreamer("BTR", "BTR Den", -60);
            void Reset() => phone.Platform.Invoke(() => Manager.BLE_ResetConnections());
            try
            {
                // Auto-connect on: the scan on refresh connects what it finds; a weak signal is ignored.
                Radio.Instance.Streamers = new[] { lounge, garden }.ToList();
                Reset();
                phone.Do("tap Refresh.png");
                WaitFor(() => phone.Screen().Contains("Lounge"));
                Assert.Equal(new[] { lounge.Id }, Manager.BLE.ControlList.Select(c => c.currentDevice.Id));
                Assert.Empty(Manager.BLE.DiscoveredList);

                // Auto-connect off: found streamers are listed; "More" connects one and opens the
                // setup wizard while its wizard flag is on, else the remote.
                phone.Platform.Invoke(() => SettingsViewModel.Instance.EnableBLEAutoConnect = false);
                Radio.Instance.Streamers = new[] { lounge, garden, den }.ToList();
                phone.Do("tap Refresh.png");
                WaitFor(() => Manager.BLE.DiscoveredList.Count == 2);
                var screen = phone.Screen();
                Assert.Contains("210 Lounge\n  210 Streamer\n", screen);
                Assert.Contains("BTR Den\n  Bluetooth Streamer\n", screen);
                Assert.Empty(Manager.BLE.ControlList);
                phone.Do("tap More.png");
                WaitFor(() => Page() == "== WizardMain ==");
                Assert.Equal(lounge.Id, Manager.BLE_WizardViewModel.Control.currentDevice.Id);

                den.Receive(System.Text.Encoding.UTF8.GetBytes("#CSV wizard \"off\"\n"));
                Reset();
                var back = phone.Do("back");
                Assert.True(back.Contains("Refresh.png"), back);
                phone.Do("tap Refresh.png");
                WaitFor(() => Manager.BLE.DiscoveredList.Count == 2);
                phone.Do("tap 4");
                WaitFor(() => Page() == "== Control ==");
                Assert.Equal(den.Id, Manager.BLE_ControlViewModel.Control.currentDevice.Id);
            }
            finally
            {
                Radio.Instance.Streamers = fixtureStreamers;
                phone.Platform.Invoke(() => SettingsViewModel.Instance.EnableBLEAutoConnect = true);
                phone.Platform.Invoke(() => Manager.BLE_Scan_Command.Execute(null));
            }
        }
    }
}
