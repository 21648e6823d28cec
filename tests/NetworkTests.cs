/*
 * Drives the app through its phone host against simulated zones from ZoneDevice, each on its own
 * loopback address. The constructor returns the UI to the root page, opens the Zones view and
 * records each line the app sends through ControlTCP.Base.SentEvent. Dispose stops every zone the
 * test started and waits until the app has dropped all links. Start, Connected, WaitFor and Shows
 * are the shared helpers: tests start zones, wait for the app to connect, act on the screen
 * through phone.Do, and then check both the sent line and the screen or zone state. Two tests also
 * run a second PhoneHost process from a script on its standard input.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PhoneHost;
using Valbedor;
using Valbedor.Models;
using Valbedor.ViewModels;
using Valbedor.Views;
using Xamarin.Forms;
using Xunit;
using ZoneDevice;

namespace Tests
{
    /// <summary>
    /// The network jobs from the phone host against stand-in zones, each on its own loopback
    /// address (TCP 9014 there, IPNP to the app on its bind address): run with the other app tests.
    /// </summary>
    [Collection("App")]
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// Shared through the fixture, so UI state left by one test carries into the next; the
        /// constructor resets it.
        /// </summary>
        readonly Phone phone;
        /// <summary>
        /// Every zone a test starts, so that Dispose can stop them all.
        /// </summary>
        readonly ConcurrentQueue<Zone> zones = new ConcurrentQueue<Zone>();
        /// <summary>
        /// A concurrent queue, so that Sent can add lines while WaitFor's conditions enumerate
        /// them.
        /// </summary>
        readonly ConcurrentQueue<string> sent = new ConcurrentQueue<string>();

        public NetworkTests(AppFixture fixture)
        {
            phone = fixture.Phone;
            // Runs on the UI thread: pops every modal page and returns to the root page, so each
            // test starts from the same screen.
            phone.Platform.Invoke(() =>
            {
                while (phone.App.MainPage.Navigation.ModalStack.Count > 0)
                    phone.App.MainPage.Navigation.PopModalAsync();
                ((NavigationPage)phone.App.MainPage).PopToRootAsync();
                // The top menu is hidden first, so the "menu" step below starts from a known
                // state.
                ControlManagerViewModel.Instance.TopMenu_IsVisible = false;
            });
            phone.Do("menu");
            phone.Do("tap Zones");
            // Unsubscribed in Dispose, so a later test instance does not keep feeding this queue.
            ControlTCP.Base.SentEvent += Sent;
        }

        public void Dispose()
        {
            ControlTCP.Base.SentEvent -= Sent;
            foreach (var zone in zones)
                zone.Stop();
            // Waits, for up to the default 15 seconds, until the stopped zones have left the app's
            // list, so the next test starts with no links.
            WaitFor(() => Tcp.ControlList.Count == 0);
        }

        void Sent(object sender, string line) => sent.Enqueue(line);

        static TCP_ConnectionManager Tcp => ControlManagerViewModel.Instance.TCP;

        Zone Start(string address, string name, string model = "251", string type = "Solo", string version = "1.2", bool announce = true, string announceTo = null)
        {
            // Zones announce every second. With announce on, they announce to announceTo or, by
            // default, to the app's IPNP end point; with announce off they are found only from a
            // manual entry.
            var zone = new Zone(new ZoneSettings { Address = address, Name = name, Model = model, Type = type, Version = version, AnnounceSeconds = 1, AnnounceTo = announce ? announceTo ?? Eldelin.IPNP.IO.LocalEndPoint.ToString() : null });
            zone.Start();
            // Queued for Dispose to stop.
            zones.Enqueue(zone);
            return zone;
        }

        ControlItem Connected(string address)
        {
            ControlItem item = null;
            // The lookup runs on the UI thread, and the assignment inside the condition keeps the
            // item found for the return.
            WaitFor(() => (item = phone.Platform.Invoke(() => Tcp.ControlList.FirstOrDefault(c => c.IPAddress == address))) != null);
            return item;
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the time runs out, then asserts it once
        /// more, so a condition that turns true right at the deadline still passes. Conditions can
        /// run many times and must tolerate that.
        /// </summary>
        static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Two spaces before and a newline after, so the text must end a screen line with that
        /// indent; "31" then does not match inside a longer line.
        /// </summary>
        static string Label(string text) => "  " + text + Environment.NewLine;

        /// <summary>Waits until the app has sent the line and the screen shows the text.</summary>
        string Shows(string line, string text)
        {
            // Waits up to 15 seconds for the line to be sent, then up to 5 seconds for the screen
            // to show the result.
            WaitFor(() => sent.Contains(line));
            string screen = null;
            WaitFor(() => (screen = phone.Screen()).Contains(text), 5);
            // The app has one action at a time in flight: its answer is taken before the next.
            Thread.Sleep(100);
            return screen;
        }

        ControlTabPage OpenFullControl(string address)
        {
            Connected(address);
            // Executes the full-control command on the UI thread for that zone's list item, then
            // waits for the tab page to become the current page.
            phone.Platform.Invoke(() => ControlManagerViewModel.Instance.Advanced_Ctrl_Command.Execute(Tcp.ControlList.First(c => c.IPAddress == address)));
            ControlTabPage tabs = null;
            WaitFor(() => (tabs = phone.Platform.Invoke(() => ((NavigationPage)phone.App.MainPage).CurrentPage as ControlTabPage)) != null);
            phone.Settle(300);
            return tabs;
        }

        [Fact]
        public void FullControlSendsEachChangeAndShowsItBackFromTheZone()
        {
            // Another zone's full control opened and left before: it takes no part.
            var den = Start("127.0.10.11", "Den");
            OpenFullControl("127.0.10.11");
            phone.Do("back");
            var zone = Start("127.0.10.5", "Study");
            var tabs = OpenFullControl("127.0.10.5");
            var vm = (ControlViewModel)tabs.BindingContext;
            var screen = phone.Screen();
            Assert.Contains("tab Control (shown)", screen);
            Assert.Contains("Study", screen);

            // The dial: from its dot at 30 along the arc to about 60 (135° clockwise over 270°).
            var size = screen.Split('\n').First(l => l.Contains("dial")).Split(' ')[2].TrimEnd(':').Split('x').Select(double.Parse).ToArray();
            // The radius is 90 scaled by the smaller of width/210 and height/420; at 210x420 it is
            // exactly 90.
            double r = 90 * Math.Min(size[0] / 210, size[1] / 420);
            string At(int volume)
            {
                // Volume 0 maps to 135° and 99 to 405°. Volume 30 gives 135 + 270·30/99 ≈ 216.8°.
                // Screen y grows downward, so a larger angle is clockwise on screen.
                var a = (135 + 270 * volume / 99.0) * Math.PI / 180;
                return $"{size[0] / 2 + r * Math.Cos(a):0.#} {size[1] / 2 + r * Math.Sin(a):0.#}";
            }
            phone.Do($"drag dial {At(30)} {At(60)}");
            // The drag ends near volume 60, so 58 to 62 is accepted, and the last line sent must
            // set the volume the zone now has.
            WaitFor(() => zone.Volume >= 58 && zone.Volume <= 62 && sent.Last() == "#SVN " + zone.Volume);
            Assert.Contains("dial", Shows("#SVN " + zone.Volume, ": " + zone.Volume));
            // The earlier zone's volume stays at 30, the starting level, so the change reached
            // only the zone on show.
            Assert.Equal(30, den.Volume);

            phone.Do("tap MuteUp.png");
            // Mute toggles the button image, MuteUp to MuteDown and back, with the same line sent
            // each time.
            Shows("#MSR MU", "MuteDown.png");
            phone.Do("tap MuteDown.png");
            Shows("#MSR MU", "MuteUp.png");
            // Volume up held: the key repeats until let go.
            int before = zone.Volume;
            // Pressed without release through SendPressed on the UI thread, so the key stays held.
            phone.Platform.Invoke(() => FindAll<ImageButton>(tabs).First(b => (b.Source as FileImageSource)?.File == "VolUp.png").SendPressed());
            // At least two VP lines show that the key repeated while it was held.
            WaitFor(() => sent.Count(l => l == "#MSR VP") >= 2);
            phone.Platform.Invoke(() => FindAll<ImageButton>(tabs).First(b => (b.Source as FileImageSource)?.File == "VolUp.png").SendReleased());
            // One action at a time: the last repeat is answered before the next key.
            WaitFor(() => zone.Volume == before + sent.Count(l => l == "#MSR VP"));
            var held = zone.Volume;
            Shows("#MSR VP", ": " + held);

            // Display and transport answer with a temporary display text.
            var model = vm.Control.Client.FeedbackStatus.FeedbackModel;
            phone.Do("tap Display.png");
            // Display sets the temporary text "Display" plus the zone's display number, here 0.
            WaitFor(() => model.Menu == "Display " + zone.Display && zone.Display == 0);
            // Gives the zone time to answer before the next action, as Shows does.
            Thread.Sleep(100);
            phone.Do("tap CD");
            phone.Do("tap Radio");
            Shows("#MSR RD", "Radio");
            // Radio is source 1 on the zone, as in the card test.
            Assert.Equal(1, zone.Source);

            // Transport: the second panel of the carousel.
            phone.Platform.Invoke(() => FindAll<CarouselView.FormsPlugin.Abstractions.CarouselViewControl>(tabs).First().Position = 1);
            Assert.Contains("Play.png", phone.Screen());
            phone.Do("tap Play.png");
            WaitFor(() => model.Menu == "Play" && zone.Transport == "Play");
            Thread.Sleep(100);

            phone.Do("tap Standby.png");
            // In standby the screen asks for a source. Leaving standby shows Radio again, the
            // source chosen before.
            Shows("#MSR SB", "SELECT A SOURCE");
            Assert.True(zone.Standby);
            phone.Do("tap Standby_active.png");
            Shows("#MSR SB", "Radio");
            Assert.False(zone.Standby);

            // Menus tab: a step up, the slider, stored, then cleared back to the default.
            phone.Do("tap Menus");
            phone.Do("tap 5");
            // One step up shows Treble as +1dB. The slider value 18 shows as +6dB, and Clear
            // returns the zone's raw value to 12, after which +6dB is gone.
            Shows("#MVP \"Treble\"", "+1dB");
            phone.Do("set slider 18");
            Shows("#MSV \"Treble\" 18", "+6dB");
            phone.Do("tap Store");
            // Store gives a notifying display text and records 18 as the zone's stored Treble
            // value.
            WaitFor(() => model.NotifyDisplay && model.Menu == "Menus stored" && zone.Menus[0].Stored == 18);
            // Gives the zone time to answer before the next action, as Shows does.
            Thread.Sleep(100);
            phone.Do("tap Clear");
            WaitFor(() => sent.Contains("#MCL") && zone.Menus[0].Raw == 12);
            WaitFor(() => !phone.Screen().Contains("+6dB"));

            // Configuration and User Guide from the top menu: the web view on the zone's address.
            phone.Do("tap Control");
            phone.Do("tap Dots_Black.png");
            // The web view opens on the zone's address, and the user guide on a PDF named after
            // the model, 251.
            Assert.Contains(Label("web http://127.0.10.5"), phone.Do("tap Configuration"));
            phone.Do("back");
            phone.Do("tap Dots_Black.png");
            Assert.Contains(Label("web http://127.0.10.5/251UserGuide.pdf"), phone.Do("tap User Guide"));
            Assert.Null(phone.Platform.LastError);
        }

        /// <summary>
        /// Walks LogicalChildren depth first and yields every descendant of type T; the root itself
        /// is never included.
        /// </summary>
        static System.Collections.Generic.IEnumerable<T> FindAll<T>(Element root) where T : Element =>
            ((IElementController)root).LogicalChildren.SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(FindAll<T>(c)));

        [Fact]
        public void ManagedZonesAreKeptAcrossARestartAndConnected()
        {
            // Not announced, so the app can connect it only through the manual entry below.
            Start("127.0.10.6", "Attic", announce: false);
            phone.Do("tap Dots_Black.png");
            phone.Do("tap Manage Zones");
            phone.Do("tap + Add Zone");
            Assert.Contains("Save (disabled)", phone.Do("set picker 251"));
            phone.Do("type 3 Attic");
            Assert.Contains("Save (disabled)", phone.Do("type 4 300.1.1.1"));
            Assert.DoesNotContain("Save (disabled)", phone.Do("type 4 127.0.10.6"));
            phone.Do("tap Save");
            Assert.Equal("Attic", Connected("127.0.10.6").Client.FeedbackStatus.FeedbackModel.ZoneName);
            // Exactly one row is saved, with model, name and address as entered.
            var saved = Assert.Single(App.Database.GetItemsAsync().Result);
            Assert.Equal(("251", "Attic", "127.0.10.6"), (saved.Device, saved.Name, saved.IP));

            // The app started again on the same data connects the zone from its database.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PhoneHost.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["PHONE_DATA"] = Environment.GetEnvironmentVariable("PHONE_DATA");
            start.Environment["PHONE_IPNP_ADDRESS"] = "127.0.10.7";
            using (var host = Process.Start(start))
            {
                // Closing standard input ends the script after "quit", so ReadToEnd can finish.
                host.StandardInput.Write("wait 5\nquit\n");
                host.StandardInput.Close();
                var output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                // Only the last ControlManager dump in the output is checked, which is the state
                // after the 5-second wait.
                Assert.Contains("Attic", output.Substring(output.LastIndexOf("== ControlManager ==")));
            }

            // Delete, from the row's menu.
            Assert.Contains("action Delete (row 1)", phone.Screen());
            phone.Do("tap Delete");
            phone.Do("answer OK");
            // Both the database row and the app's manual zone list must be gone.
            WaitFor(() => App.Database.GetItemsAsync().Result.Count == 0 && phone.Platform.Invoke(() => Tcp.ManualZoneList.Count) == 0);
            Assert.Null(phone.Platform.LastError);
        }

        [Fact]
        public void APingAfterSilenceKeepsTheLinkAndAZoneThatStopsAnsweringIsDropped()
        {
            var zone = Start("127.0.10.8", "Hall");
            var item = Connected("127.0.10.8");
            // The 45-s timer's callback, run now.
            var ping = typeof(ControlTCP.Models.ConnectionStatus).GetMethod("SendPing", BindingFlags.NonPublic | BindingFlags.Instance);
            ping.Invoke(item.Client.ConnectionStatus, null);
            // 3.5 seconds is longer than the 3-second check, so the item still being connected
            // shows that the ping was answered.
            Thread.Sleep(3500);
            Assert.Contains("#PNG", sent);
            Assert.Contains(item, DeviceConnections.TCP_connectedList);

            // The zone busy with something else answers nothing for longer than the 3-s check.
            lock (zone.Lock)
            {
                // While this thread holds the zone's lock the zone cannot answer, so the ping goes
                // unanswered and the link must be dropped within 5 seconds.
                ping.Invoke(item.Client.ConnectionStatus, null);
                WaitFor(() => !Tcp.ControlList.Contains(item) && item.Client.tcpClient == null, 5);
            }
            // Still announced, it is connected again by Refresh.
            phone.Do("tap Refresh.png");
            // Refresh builds a new item rather than reusing the dropped one.
            Assert.NotSame(item, Connected("127.0.10.8"));
            Assert.Null(phone.Platform.LastError);
        }

        [Fact]
        public void SleepDropsTheLinksAndResumeRestoresThem()
        {
            Start("127.0.10.9", "Porch", announce: false);
            var garageZone = Start("127.0.10.10", "Garage");
            // Saved straight to the database, so the scan below connects the unannounced zone as a
            // managed one.
            App.Database.SaveItemAsync(new ZoneItem { Device = "251", Name = "Porch", IP = "127.0.10.9" }).Wait();
            try
            {
                phone.Platform.Invoke(() => ControlManagerViewModel.Instance.BLE_Scan_Command.Execute(null));
                var porch = Connected("127.0.10.9");
                var garage = Connected("127.0.10.10");

                // Sleep must clear the list and release each client; resume must connect both
                // again with new items.
                phone.Do("sleep");
                Assert.Empty(Tcp.ControlList);
                Assert.Null(porch.Client.tcpClient);
                Assert.Null(garage.Client.tcpClient);
                phone.Do("resume");
                Assert.NotSame(porch, Connected("127.0.10.9"));
                Assert.NotSame(garage, Connected("127.0.10.10"));

                // The zone on show that fails to connect on resume is popped, on the main thread.
                OpenFullControl("127.0.10.10");
                // Stays null until Popped fires; the handler records whether it ran on the main
                // thread.
                bool? onMainThread = null;
                EventHandler<NavigationEventArgs> popped = (s, e) => onMainThread = !phone.Platform.IsInvokeRequired;
                ((NavigationPage)phone.App.MainPage).Popped += popped;
                phone.Do("sleep");
                // Stopped while the app sleeps, so the reconnection on resume fails for the zone
                // on show.
                garageZone.Stop();
                phone.Do("resume");
                WaitFor(() => onMainThread != null);
                ((NavigationPage)phone.App.MainPage).Popped -= popped;
                Assert.True(onMainThread);
                // The zone comes back, so that the app stops trying it and later tests are left alone.
                Start("127.0.10.10", "Garage");
                Connected("127.0.10.10");
            }
            finally
            {
                // Removes the Porch row and refreshes the manual list, so later tests do not
                // connect that zone.
                App.Database.DeleteItemAsync(App.Database.GetItemsAsync().Result.Single()).Wait();
                Tcp.RefreshManualZoneList().Wait();
            }
        }

        [Fact]
        public void TheMSRKeypadIsATabOnATablet()
        {
            // Announces only to the second host's IPNP address.
            var zone = Start("127.0.10.12", "Lobby", announceTo: "127.0.10.13:9001");
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PhoneHost.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            // A new temporary data folder per run, so the tablet host starts with no saved zones.
            start.Environment["PHONE_DATA"] = Path.Combine(Path.GetTempPath(), "valbedor-tablet-" + Guid.NewGuid().ToString("N"));
            start.Environment["PHONE_IPNP_ADDRESS"] = "127.0.10.13";
            start.Environment["PHONE_IDIOM"] = "Tablet";
            start.Environment["PHONE_DISPLAY"] = "2048x1536";
            using (var host = Process.Start(start))
            {
                // The script opens full control, picks the MSR tab and taps Mute; each wait gives
                // the UI time to update.
                host.StandardInput.Write("wait 4\ntap More.png\nwait 1\ntap MSR\ntap Mute\nwait 1\nquit\n");
                host.StandardInput.Close();
                var output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Contains("tab MSR (shown)", output);
            }
            // The tap in the second host reached the zone.
            Assert.True(zone.Mute);
        }

        [Fact]
        public void FoundZonesOfSupportedModelsAreConnectedAndStoppedOnesLeave()
        {
            var lounge = Start("127.0.10.2", "Lounge");
            // An ID41 below display version 1.1 is not a supported model for connection.
            Start("127.0.10.3", "Old Panel", model: "ID41", version: "1.0");
            var item = Connected("127.0.10.2");
            Assert.Equal("Lounge", item.Client.FeedbackStatus.FeedbackModel.ZoneName);
            Assert.Equal("251 Powered Zone Controller", item.Client.FeedbackStatus.FeedbackModel.Product);
            Assert.Contains("Lounge", phone.Screen());

            // The ID41 before display version 1.1 is found, but not connected.
            WaitFor(() => NetworkDiscovery.Instance.DeviceList.Any(d => d.IP.ToString() == "127.0.10.3"));
            // Gives the app time in which it could have connected the zone, before asserting that
            // it did not.
            Thread.Sleep(1500);
            Assert.DoesNotContain(DeviceConnections.TCP_connectedList, c => c.IPAddress == "127.0.10.3");

            // A stopped zone stops answering, so its link and its card must both go.
            lounge.Stop();
            WaitFor(() => Tcp.ControlList.Count == 0);
            Assert.DoesNotContain("Lounge", phone.Screen());
            Assert.Null(phone.Platform.LastError);
        }

        [Fact]
        public void ZonesThatConnectAtOnceEachGetTheirCard()
        {
            Start("127.0.10.14", "Pantry");
            Start("127.0.10.15", "Cellar");
            // Both zones start together, and each name must appear on the screen.
            WaitFor(() => phone.Screen().Contains("Pantry") && phone.Screen().Contains("Cellar"));
            Assert.Null(phone.Platform.LastError);
        }

        [Fact]
        public void TheZoneCardShowsAndControlsTheZone()
        {
            var zone = Start("127.0.10.4", "Kitchen");
            Connected("127.0.10.4");
            var screen = phone.Screen();
            Assert.Contains("Kitchen", screen);
            Assert.Contains("CD", screen);
            Assert.Contains("30", screen);

            phone.Do("tap VolUp.png");
            // Volume 30 goes to 31, Mute shows "Mute", unmuting shows 31 again, and VolDown
            // returns to 30.
            Shows("#MSR VP", Label("31"));
            phone.Do("tap MuteUp.png");
            Shows("#MSR MU", Label("Mute"));
            phone.Do("tap MuteUp.png");
            Shows("#MSR MU", Label("31"));
            phone.Do("tap VolDown.png");
            Shows("#MSR VM", Label("30"));
            phone.Do("set slider 0.5");
            // The slider's fraction 0.5 is sent as volume 50.
            Shows("#SVN 50", Label("50"));
            Assert.Equal(50, zone.Volume);

            // SourceUp opens the source choice, from which Radio is tapped.
            phone.Do("tap SourceUp.png");
            phone.Do("tap Radio");
            Shows("#MSR RD", Label("Radio"));
            Assert.Equal(1, zone.Source);

            phone.Do("tap Standby.png");
            Shows("#MSR SB", Label("Standby"));
            Assert.True(zone.Standby);
            // In standby the volume keys open the source choice; a source wakes the zone.
            phone.Do("tap VolUp.png");
            phone.Do("tap PVR");
            // PVR is sent as V1, and choosing it takes the zone out of standby.
            Shows("#MSR V1", Label("PVR"));
            Assert.False(zone.Standby);

            phone.Do("tap More.png");
            // More opens the full-control tab page for the zone.
            WaitFor(() => phone.Platform.Invoke(() => ((NavigationPage)phone.App.MainPage).CurrentPage) is Valbedor.Views.ControlTabPage);
            Assert.Null(phone.Platform.LastError);
        }
    }
}
