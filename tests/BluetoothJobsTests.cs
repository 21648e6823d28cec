/*
 * Drives the app end to end through a Phone host. Each step sends a text command such as "tap
 * VolUp.png" or "set slider 0.3" with phone.Do, then reads the screen as text. The tests check the
 * view models and the command lines each streamer logged in its Received list. The constructor
 * returns the app to the zone list before every test, and the helpers Connected, Configuration and
 * Received turn polling into assertions. All tests share the ControlManagerViewModel singleton and
 * Radio.Instance through the "App" collection. A test that changes the streamer list, the
 * auto-connect setting or a streamer's answering flag puts it back in a finally block and rescans.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Every test reads Bluetooth state through this singleton, so a test's leftovers are
        /// visible to the next one.
        /// </summary>
        static ControlManagerViewModel Manager => ControlManagerViewModel.Instance;

        /// <summary>
        /// Runs before each test, so every test starts on the zone list with no modal page and the
        /// top menu hidden.
        /// </summary>
        public BluetoothJobsTests(AppFixture fixture)
        {
            phone = fixture.Phone;
            // Navigation is changed on the platform's UI thread. Modal pages are popped before the
            // navigation stack so that the root page under them is reached. The top menu is then
            // hidden so that "menu" below starts from a known state.
            phone.Platform.Invoke(() =>
            {
                while (phone.App.MainPage.Navigation.ModalStack.Count > 0)
                    phone.App.MainPage.Navigation.PopModalAsync();
                ((NavigationPage)phone.App.MainPage).PopToRootAsync();
                Manager.TopMenu_IsVisible = false;
            });
            // Opens the menu and picks Zones, which lands on the zone list that Connected and most
            // tests expect.
            phone.Do("menu");
            phone.Do("tap Zones");
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds or the deadline passes, then asserts it once
        /// more. The failure message is the current screen text, so a timeout shows what the phone
        /// displayed. With the default of 10 seconds that is about 200 polls.
        /// </summary>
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
            // Requires exactly one connected control. With zero or two, this waits out the
            // deadline and fails.
            WaitFor(() => Manager.BLE.ControlList.Count == 1);
            var control = Manager.BLE.ControlList[0];
            // Finds the streamer by the Id of the control's device. Single throws if no streamer,
            // or more than one, has that Id.
            streamer = Radio.Instance.Streamers.Single(s => s.Id == control.currentDevice.Id);
            // Waits until the card's volume button is drawn, so taps that follow reach a rendered
            // card.
            WaitFor(() => phone.Screen().Contains("VolUp.png"));
            return control;
        }

        /// <summary>
        /// Locks Received while checking it, because the list is read here while lines may be added
        /// elsewhere. It waits 6 seconds, not the default 10.
        /// </summary>
        void Received(StandInStreamer streamer, string line) => WaitFor(() => { lock (streamer.Received) return streamer.Received.Contains(line); }, 6);

        /// <summary>
        /// The first screen line is the page header, for example "== Control ==", which tests
        /// compare to know which page is shown.
        /// </summary>
        string Page() => phone.Screen().Split('\n')[0].Trim();

        /// <summary>
        /// Walks the logical tree depth first: the element itself comes before its children, each
        /// followed by its own descendants.
        /// </summary>
        static IEnumerable<Element> Tree(Element element) => new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Tree));

        [Fact]
        public void ZoneListCardsControlAConnectedStreamer()
        {
            var control = Connected(out var streamer);
            var model = control.ControlModel;
            // Volume is kept as text, so the start value is parsed to step it up by one and back
            // again.
            int volume = int.Parse(model.Volume);

            phone.Do("tap VolUp.png");
            WaitFor(() => model.Volume == (volume + 1).ToString());
            phone.Do("tap VolDown.png");
            WaitFor(() => model.Volume == volume.ToString());
            // A slider position of 0.3 becomes volume "30", and the streamer must receive the
            // matching "#SVN 30".
            phone.Do("set slider 0.3");
            WaitFor(() => model.Volume == "30");
            Received(streamer, "#SVN 30");

            // The legend opens the card's source list; a source closes it.
            Assert.Contains("button Game", phone.Do("tap " + model.Legend));
            // Tapping a source returns the new screen, which is checked for the closed list two
            // lines below.
            var card = phone.Do("tap Sat");
            WaitFor(() => model.Legend == "Sat");
            Assert.DoesNotContain("button Game", card);

            phone.Do("tap MuteUp.png");
            WaitFor(() => model.Mute);
            phone.Do("tap MuteUp.png");
            WaitFor(() => !model.Mute);
            phone.Do("tap Standby.png");
            // In standby the card's screen also shows the "  ." marker, so both the model and the
            // drawing are checked.
            WaitFor(() => model.Standby && phone.Screen().Contains("  ."));
            phone.Do("tap Standby.png");
            WaitFor(() => !model.Standby);
            // LastError stays null only if no platform error arose during all the taps above.
            Assert.Null(phone.Platform.LastError);

            // The ways into the remote and into the setup wizard.
            phone.Do("tap More.png");
            // More leads to the remote page, and back returns to the zone list where Setup opens
            // the wizard.
            WaitFor(() => Page() == "== Control ==");
            phone.Do("back");
            phone.Do("tap Setup");
            WaitFor(() => Page() == "== WizardMain ==");
        }

        [Fact]
        public void ScanFindsStreamersAndConnectsOrListsThem()
        {
            Connected(out _);
            // Kept so the finally block can give later tests the fixture's own streamers again.
            var fixtureStreamers = Radio.Instance.Streamers;
            // The third argument is each streamer's signal value; the garden streamer's -90 is the
            // weak one.
            var lounge = new StandInStreamer("210", "210 Lounge", -50);
            var garden = new StandInStreamer("B12", "B12 Garden", -90);
            var den = new StandInStreamer("BTR", "BTR Den", -60);
            // Runs the reset on the UI thread, dropping current connections so the next scan
            // starts empty.
            void Reset() => phone.Platform.Invoke(() => Manager.BLE_ResetConnections());
            try
            {
                // Auto-connect on: the scan on refresh connects what it finds; a weak signal is ignored.
                Radio.Instance.Streamers = new[] { lounge, garden }.ToList();
                Reset();
                phone.Do("tap Refresh.png");
                WaitFor(() => phone.Screen().Contains("Lounge"));
                // Only the lounge streamer is connected; the garden streamer, though in range, is
                // not.
                Assert.Equal(new[] { lounge.Id }, Manager.BLE.ControlList.Select(c => c.currentDevice.Id));
                // With auto-connect on, found streamers go straight to ControlList, so nothing is
                // left in the discovered list.
                Assert.Empty(Manager.BLE.DiscoveredList);

                // Auto-connect off: found streamers are listed; "More" connects one and opens the
                // setup wizard while its wizard flag is on, else the remote.
                phone.Platform.Invoke(() => SettingsViewModel.Instance.EnableBLEAutoConnect = false);
                Radio.Instance.Streamers = new[] { lounge, garden, den }.ToList();
                phone.Do("tap Refresh.png");
                // Three streamers are present but only two are listed: the weak garden streamer is
                // left out here too.
                WaitFor(() => Manager.BLE.DiscoveredList.Count == 2);
                var screen = phone.Screen();
                // Each listed entry shows its name followed by an indented second line.
                Assert.Contains("210 Lounge\n  210 Streamer\n", screen);
                Assert.Contains("BTR Den\n  Bluetooth Streamer\n", screen);
                Assert.Empty(Manager.BLE.ControlList);
                phone.Do("tap More.png");
                WaitFor(() => Page() == "== WizardMain ==");
                // The wizard's view model holds the lounge control, the one More connected.
                Assert.Equal(lounge.Id, Manager.BLE_WizardViewModel.Control.currentDevice.Id);

                // The den streamer reports its wizard flag as off, so connecting it leads to the
                // remote page, not the wizard.
                den.Receive(System.Text.Encoding.UTF8.GetBytes("#CSV wizard \"off\"\n"));
                // Drops the lounge connection so only the two found streamers matter for the next
                // scan.
                Reset();
                var back = phone.Do("back");
                Assert.True(back.Contains("Refresh.png"), back);
                phone.Do("tap Refresh.png");
                WaitFor(() => Manager.BLE.DiscoveredList.Count == 2);
                // Picks the element numbered 4 on this screen, which the assertion below expects
                // to connect the den streamer.
                phone.Do("tap 4");
                WaitFor(() => Page() == "== Control ==");
                Assert.Equal(den.Id, Manager.BLE_ControlViewModel.Control.currentDevice.Id);
            }
            finally
            {
                // Restores the fixture's streamers and auto-connect, then rescans so the next test
                // finds its one connected streamer.
                Radio.Instance.Streamers = fixtureStreamers;
                phone.Platform.Invoke(() => SettingsViewModel.Instance.EnableBLEAutoConnect = true);
                phone.Platform.Invoke(() => Manager.BLE_Scan_Command.Execute(null));
            }
        }

        /// <summary>A point on the volume dial for this volume, in the dial's own units.</summary>
        static string DialPoint(string screen, int volume)
        {
            // The dial's size comes from the screen text, where it is shown as "dial WxH".
            var size = System.Text.RegularExpressions.Regex.Match(screen, @"dial (\d+)x(\d+)");
            double w = double.Parse(size.Groups[1].Value), h = double.Parse(size.Groups[2].Value);
            double radius = 90 * Math.Min(w / 210, h / 420), angle = (135 + volume * 270.0 / 99) * Math.PI / 180;
            return $"{w / 2 + radius * Math.Cos(angle):0.#} {h / 2 + radius * Math.Sin(angle):0.#}";
        }

        [Fact]
        public void RemoteControlsTheStreamerAndItsPhones()
        {
            var control = Connected(out var streamer);
            var model = control.ControlModel;
            phone.Do("tap More.png");
            WaitFor(() => Page() == "== Control ==");

            var screen = phone.Screen();
            // Drags from the point of the current volume to the point of volume 60.
            phone.Do($"drag dial {DialPoint(screen, int.Parse(model.Volume))} {DialPoint(screen, 60)}");
            // A drag lands near, not exactly on, the target step, so any volume from 58 to 64
            // passes. The screen must also show that same value after ": ".
            WaitFor(() => int.TryParse(model.Volume, out int v) && v >= 58 && v <= 64 && phone.Screen().Contains(": " + v + "\n"));
            // Uses whatever volume the drag settled on, so the sent command matches the model.
            Received(streamer, "#SVN " + model.Volume);
            phone.Do("tap MuteUp.png");
            WaitFor(() => model.Mute);
            phone.Do("tap MuteDown.png");
            WaitFor(() => !model.Mute);
            phone.Do("tap Display.png");
            Received(streamer, "#MSR DI");
            phone.Do("tap " + model.Legend);
            phone.Do("tap Tape");
            WaitFor(() => model.Legend == "Tape");
            phone.Do("tap Standby.png");
            WaitFor(() => model.Standby);
            // Leaving standby opens the source list.
            phone.Do("tap Standby_active.png");
            // Leaving standby shows the source list, checked here by its Game button.
            WaitFor(() => !model.Standby && phone.Screen().Contains("button Game"));
            phone.Do("tap Game");
            // Choosing Game closes the source list again, so the Tape button is gone.
            WaitFor(() => model.Legend == "Game" && !phone.Screen().Contains("button Tape"));

            // Bluetooth input: the phone chosen in the top menu plays, the one playing is freed first.
            phone.Do("tap Dots_Black.png");
            phone.Do("tap BluetoothDevice.png");
            // The streamer is asked to connect the second phone. By the time that line arrives, a
            // disconnect of the first phone must already be in the log.
            Received(streamer, "#BPC \"00:11:22:33:44:02\"");
            Assert.Contains("#BPD \"00:11:22:33:44:01\"", streamer.Received);

            // Manage Devices: refresh, connect, disconnect, forget, forget all.
            phone.Do("tap Manage Devices");
            // The paired list is filled from the streamer and shows the tablet as connected.
            WaitFor(() => phone.Screen().Contains("item Tablet B | Connected"));
            phone.Do("tap Phone A");
            Received(streamer, "#BPC \"00:11:22:33:44:01\"");
            phone.Do("tap Refresh Paired Devices");
            WaitFor(() => phone.Screen().Contains("item Phone A | Connected"));
            phone.Do("tap Phone A");
            phone.Do("tap Disconnect");
            // Each poll taps Refresh again, so the list is refetched until the phone appears
            // without "| Connected".
            WaitFor(() => phone.Do("tap Refresh Paired Devices").Contains("item Phone A\n"));
            phone.Do("tap Tablet B");
            WaitFor(() => phone.Do("tap Refresh Paired Devices").Contains("item Tablet B | Connected"));
            phone.Do("tap Tablet B");
            // The Forget Device option must appear within 2 seconds of tapping the device.
            WaitFor(() => phone.Screen().Contains("Forget Device"), 2);
            phone.Do("tap Forget Device");
            Received(streamer, "#BPF \"00:11:22:33:44:02\"");
            phone.Do("tap Dots_Black.png");
            phone.Do("tap Forget All Paired Device");
            Received(streamer, "#BPF \"00:11:22:33:44:01\"");
            // After Forget All no paired device is left, so the screen shows no list item at all.
            WaitFor(() => !phone.Screen().Contains("item"));
            Assert.Null(phone.Platform.LastError);
        }

        /// <summary>The number of the first item of this kind shown after the text.</summary>
        static string After(string screen, string text, string kind) =>
            System.Text.RegularExpressions.Regex.Match(screen.Substring(screen.IndexOf(text)), @"\[(\d+)\] " + kind).Groups[1].Value;

        /// <summary>Opens the remote's Configuration page and waits for its fetch.</summary>
        Valbedor.ViewModels.ControlBLE.ConfigurationViewModel Configuration(out StandInStreamer streamer)
        {
            Connected(out streamer);
            phone.Do("tap More.png");
            WaitFor(() => Page() == "== Control ==");
            phone.Do("tap Dots_Black.png");
            phone.Do("tap Configuration");
            var config = Manager.BLE_ConfigurationViewModel;
            WaitFor(() => !config.IsFetching && Page() == "== Configuration ==");
            return config;
        }

        [Fact]
        public void ConfigurationStoresSettingsAndNetwork()
        {
            var config = Configuration(out var streamer);
            var network = config.Control.NetworkModel;

            // Rename; an empty name is refused before it is sent.
            phone.Do("tap IDENTIFICATION");
            phone.Do("type entry Kitchen");
            Received(streamer, "#CSV devicename \"Kitchen\"");
            // An empty name brings up the Invalid Device Name message, and no empty devicename
            // command reaches the streamer.
            Assert.Contains("Invalid Device Name", phone.Do("type entry"));
            Assert.DoesNotContain("#CSV devicename \"\"", streamer.Received);

            // Volume options, source setup and overview, MHR. A section opens to its content's height.
            var screen = phone.Do("tap VOLUME");
            // Gives the section time to open before its height is measured.
            phone.Settle(600);
            // Searches the shown page's tree on the UI thread for the one accordion section whose
            // header reads VOLUME.
            var volume = phone.Platform.Invoke(() => Tree(phone.Shown).OfType<AccordionSectionView>().Single(a => ((Label)a.FindByName("HeaderLabel")).Text == "VOLUME"));
            var body = (View)volume.FindByName("Body");
            // The open body must be exactly as tall as its content measures at the body's width
            // with no height limit.
            Assert.Equal(phone.Platform.Invoke(() => ((View)volume.FindByName("BodyContentData")).Measure(body.Width, double.PositiveInfinity).Request.Height), phone.Platform.Invoke(() => body.Height));
            // Each control is found by its number after a label, since pickers and switches carry
            // no text of their own.
            phone.Do($"set {After(screen, "Bluetooth Volume Limit", "picker")} 71");
            Received(streamer, "#CSV volmax \"71\"");
            phone.Do($"toggle {After(screen, "volume control over Bluetooth", "switch")}");
            Received(streamer, "#CSV btvolctrl \"on\"");
            // Turning on Bluetooth volume control asks for a reboot; "Later" dismisses it without
            // one.
            WaitFor(() => phone.Screen().Contains("alert: Reboot Required"));
            phone.Do("answer Later");
            screen = phone.Do("tap SOURCE");
            phone.Do($"set {After(screen, "Choose the source", "picker")} Tape");
            // Choosing Tape makes source "4" the one being configured.
            Assert.Equal("4", config.ConfiguringSource);
            phone.Do("tap Store");
            // Store sends the configured source's settings to the streamer as one "#CSS" line.
            Received(streamer, "#CSS 11 \"NW\" \"Game\" \"4C\" \"1A\"");
            Assert.StartsWith("== SourceConfiguration ==", phone.Do("tap Overview"));
            phone.Do("back");
            screen = phone.Do("tap OUTPUT");
            phone.Do($"toggle {After(screen, "Enable MHR", "switch")}");
            Received(streamer, "#CSV mhr \"off\"");

            // Wi-Fi off and on; join from the scan list, by name with its security; WPS; forget.
            screen = phone.Do("tap WI-FI");
            phone.Do($"toggle {After(screen, "Enable Wi-Fi", "switch")}");
            Received(streamer, "#CSV wifi \"off\"");
            phone.Do($"toggle {After(screen, "Enable Wi-Fi", "switch")}");
            Received(streamer, "#CSV wifi \"on\"");
            phone.Do("tap Wi-Fi Selection");
            WaitFor(() => phone.Screen().Contains("item Home - WPA2"));
            // The selection page asks for no password until a network is chosen.
            Assert.DoesNotContain("Password", phone.Screen());
            phone.Do("tap Home");
            phone.Do("type Password secret");
            phone.Do("tap Join");
            Received(streamer, "#APC \"Home\" WPA2 \"secret\"");
            // After joining, the network model must report the new address and network name,
            // within 10 seconds.
            WaitFor(() => network.WAN_ipaddr == "192.168.1.30" && network.WAN_ssid == "Home", 10);
            Assert.Equal("== Configuration ==", Page());
            phone.Do("tap Forget Wi-Fi");
            phone.Do("answer OK");
            Received(streamer, "#APF");
            // Forgetting Wi-Fi clears the address back to 0.0.0.0.
            WaitFor(() => network.WAN_ipaddr == "0.0.0.0");

            phone.Do("tap Wi-Fi Selection");
            WaitFor(() => phone.Screen().Contains("item Home - WPA2"));
            phone.Do("tap 4");
            phone.Do("type Network Office");
            phone.Do("set Security WPA/WPA2");
            phone.Do("type Password office1");
            phone.Do("tap Join");
            Received(streamer, "#APC \"Office\" WPA/WPA2 \"office1\"");

            // Makes the streamer's WPS run take this long, so the page is seen waiting before the
            // network comes back.
            streamer.WpsDuration = 300;
            phone.Do("tap Wi-Fi Protected Setup");
            phone.Do("tap Start");
            Received(streamer, "#WPS");
            WaitFor(() => Page() == "== Configuration ==");
            // After WPS the streamer is back on the Home network; this allows 12 seconds.
            WaitFor(() => network.WAN_ssid == "Home", 12);

            // DHCP or static for Wi-Fi and Ethernet; leaving the page and coming back.
            screen = phone.Do("tap Configure");
            Assert.StartsWith("== StaticIP ==", screen);
            // The page asks the streamer for its addresses after it opens: edits wait for the answer.
            WaitFor(() => !phone.Screen().Contains("(busy)"));
            // Leaving and reopening checks that the page fetches again and edits still work after
            // the second fetch.
            phone.Do("back");
            phone.Do("tap Configure");
            WaitFor(() => !phone.Screen().Contains("(busy)"));
            phone.Do("toggle switch");
            phone.Do($"type {After(phone.Screen(), "IP Address", "entry")} 192.168.1.77");
            phone.Do("tap Save");
            // The "#WIP" line carries the typed address together with the mask, gateway and DNS
            // values the page holds.
            Received(streamer, "#WIP 1 \"192.168.1.77\" \"255.255.255.0\" \"192.168.1.1\" \"192.168.1.1\" \"8.8.8.8\"");
            WaitFor(() => Page() == "== Configuration ==");
            phone.Do("tap ETHERNET");
            WaitFor(() => phone.Screen().Contains("DHCP or static"));
            phone.Do($"tap {After(phone.Screen(), "DHCP or static", "button")}");
            // The DHCP-or-static button under ETHERNET marks the network model as Ethernet before
            // Cancel is pressed.
            Assert.True(network.IsEthernet);
            phone.Do("tap Cancel");
            Assert.Equal("== Configuration ==", Page());
            phone.Do("tap Enable");
            Received(streamer, "#P2P");
            // Enable sends "#P2P" and leaves the Configuration page shown.
            Assert.Equal("== Configuration ==", Page());
            Assert.Null(phone.Platform.LastError);
        }

        [Fact]
        public void SetupWizardStoresTheChoicesAndClearsItsFlag()
        {
            Connected(out var streamer);
            phone.Do("tap Setup");
            WaitFor(() => Page() == "== WizardMain ==");
            phone.Do("tap CONFIGURE DEVICE");
            // Choosing this picker option yields a screen with nothing marked disabled, so NEXT
            // can be used.
            Assert.DoesNotContain("(disabled)", phone.Do("set picker To Other Valbedor Products"));
            Assert.StartsWith("== Wizard_DeviceName ==", phone.Do("tap NEXT"));
            phone.Do("type entry Den");
            Received(streamer, "#CSV devicename \"Den\"");
            Assert.StartsWith("== Wizard_Output ==", phone.Do("tap NEXT"));
            phone.Do("toggle switch");
            Received(streamer, "#CSV mhr \"off\"");
            Assert.StartsWith("== Wizard_Network ==", phone.Do("tap NEXT"));

            // Wi-Fi or skip; Ethernet: the streamer is on the network, so NEXT shows.
            Assert.Contains("button Wi-Fi Protected Setup", phone.Do("tap Wi-Fi"));
            phone.Do("back");
            // Going back from the Wi-Fi page returns to the network choice, where Skip is offered.
            Assert.Contains("button Skip", phone.Screen());
            phone.Do("tap Ethernet");
            // NEXT appears on the Ethernet page only once the streamer reports it is on the
            // network.
            WaitFor(() => Page() == "== Wizard_Ethernet ==" && phone.Screen().Contains("button NEXT"));
            phone.Do("tap NEXT");
            WaitFor(() => Page() == "== Wizard_Complete ==");
            phone.Do("tap FINISHED");
            // FINISHED writes the wizard flag off to the streamer and returns to the zone list.
            Received(streamer, "#CSV wizard \"off\"");
            WaitFor(() => Page() == "== ControlManager ==");
            Assert.Null(phone.Platform.LastError);
        }

        [Fact]
        public void FirmwareUpdateAndFactoryRestoreRestartTheStreamer()
        {
            var config = Configuration(out var streamer);
            var control = config.Control;

            phone.Do("tap FIRMWARE UPDATE");
            phone.Do("tap Check for Update");
            // The check sends "?FUA" to the streamer and shows the update offer.
            WaitFor(() => phone.Screen().Contains("Update Avaliable"));
            Received(streamer, "?FUA");
            phone.Do("tap Update");
            Received(streamer, "#FUP");
            // After "#FUP" the page reports completion while the control's status says it is
            // rebooting.
            WaitFor(() => phone.Screen().Contains("Update Complete") && control.DeviceStatusModel.IsRebooting);
            Assert.Equal("1.3.0", control.UpdateModel.UpdateStart.UpdateVersion);
            phone.Do("tap Exit");

            // Back on the zone list the streamer is found again, on its new firmware.
            control = Connected(out streamer);
            Assert.Equal("1.3.0", control.InformationModel.Version);
            config = Configuration(out streamer);
            phone.Do("tap RESTORE SETTINGS");
            phone.Do("tap Restore");
            phone.Do("answer Continue");
            Received(streamer, "#FRS");
            WaitFor(() => Page() == "== ControlManager ==");
            // After a factory restore the app has left the remote and the control is disconnected.
            Assert.Equal(ControlBLE.BleConnectState.Disconnected, config.Control.ConnectState);
            Assert.Null(phone.Platform.LastError);
        }

        [Fact]
        public void KeepAliveSleepAndLoss()
        {
            var control = Connected(out var streamer);
            // Calls the private SendPing on the control's private pingTimer through reflection, so
            // a ping goes out now instead of after the idle time.
            void Ping() => typeof(ControlBLE.PingTimer).GetMethod("SendPing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(typeof(ControlBLE.Base).GetField("pingTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(control), null);

            // Sleep with the remote open drops the link; resume restores that streamer on the remote.
            // (The zone list, on show, restores its own connections a second later: let it.)
            Thread.Sleep(1500);
            phone.Do("tap More.png");
            WaitFor(() => Page() == "== Control ==");
            phone.Do("sleep");
            // Sleep drops the link at once; the state is read right after, with no wait.
            Assert.Equal(ControlBLE.BleConnectState.Disconnected, control.ConnectState);
            phone.Do("resume");
            // Resume must reconnect this same control object and put it back in the manager's
            // list.
            WaitFor(() => control.ConnectState == ControlBLE.BleConnectState.Connected && Manager.BLE.ControlList.Contains(control));
            Assert.Same(control, Manager.BLE_ControlViewModel.Control);
            Assert.Equal("== Control ==", Page());

            // The idle timer's #PNG keeps the link; unanswered, the link is dropped and the card goes.
            Ping();
            Received(streamer, "#PNG");
            // A short pause lets an answered ping settle; the link must still be connected
            // afterwards.
            Thread.Sleep(200);
            Assert.Equal(ControlBLE.BleConnectState.Connected, control.ConnectState);
            phone.Do("back");
            // The streamer stops replying, so the next ping goes unanswered.
            streamer.Answering = false;
            try
            {
                Ping();
                // An unanswered ping drops the link and removes the card, leaving the list empty.
                WaitFor(() => control.ConnectState == ControlBLE.BleConnectState.Disconnected && Manager.BLE.ControlList.Count == 0);
                Assert.DoesNotContain("VolUp.png", phone.Screen());
            }
            finally
            {
                streamer.Answering = true;
                // Ends the reply wait the unanswered ping leaves running.
                control.parse("*AOK");
                // Rescans so the streamer is connected again for the next test.
                phone.Platform.Invoke(() => Manager.BLE_Scan_Command.Execute(null));
            }
            // Confirms that one card is back before the test ends.
            Connected(out _);
        }
    }
}
