/*
 * Runs the BLE client Base and its models through scanning, connecting, commands, configuration,
 * network, paired phones, sources, firmware update and keep-alive pings, each against
 * StandInStreamer objects placed in Radio.Instance.Streamers. Scan sets that list and listens to
 * Discovery until the first report or a timeout. Connected builds on Scan to give a connected Base
 * and its streamer. Until polls for model changes that arrive as notices after a command has
 * already returned. Radio.Instance and Discovery's event are static, so handlers are always
 * removed after use and shared state is reset by each helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ControlBLE;
using ControlBLE.Models;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ControlBLE against the stand-in streamers of the Plugin.BLE replacement. The radio
    /// (Discovery, CrossBluetoothLE) is shared: every test that uses it belongs in collection "BLE".
    /// </summary>
    [Collection("BLE")]
    public class ControlBLETests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so TestPlatform.Init runs before every test in
        /// the class.
        /// </summary>
        public ControlBLETests() => TestPlatform.Init();

        /// <summary>Scans as the app does, with these streamers in range, and returns what Discovery reported.</summary>
        static async Task<List<IDevice>> Scan(params StandInStreamer[] inRange)
        {
            // Replaces the whole in-range list, so a streamer from an earlier test is out of reach
            // unless it is passed again.
            Radio.Instance.Streamers = inRange.ToList();
            var found = new List<IDevice>();
            // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside
            // the DeviceFoundEvent handler's TrySetResult call.
            var first = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult ignores every report after the first, but each reported device is still
            // added to found.
            EventHandler<IDevice> onFound = (sender, device) => { found.Add(device); first.TrySetResult(true); };
            Discovery.DeviceFoundEvent += onFound;
            var scan = Discovery.StartScan(CancellationToken.None);
            // Ends the wait at the first report or after 2000 ms; with nothing in range only the
            // delay ends it, and found comes back empty.
            await Task.WhenAny(first.Task, Task.Delay(2000));
            Discovery.StopScan();
            // Awaiting the scan task makes sure scanning has finished before the handler is
            // removed and the list is returned.
            await scan;
            // DeviceFoundEvent is static, so a handler left attached would keep adding to this
            // list during later tests.
            Discovery.DeviceFoundEvent -= onFound;
            return found;
        }

        /// <summary>
        /// Puts one streamer in range, named product + " Lounge" with signal level -50, and
        /// connects to it; Single fails the test unless exactly one device was reported.
        /// </summary>
        static async Task<(Base, StandInStreamer)> Connected(string product = "210")
        {
            var streamer = new StandInStreamer(product, product + " Lounge", -50);
            var client = new Base();
            Assert.True(await client.Connect((await Scan(streamer)).Single()));
            return (client, streamer);
        }

        /// <summary>
        /// Checks the condition every 10 ms; once the deadline passes with it still false, the
        /// assert fails the test, so the default wait is 3 s.
        /// </summary>
        static async Task Until(Func<bool> condition, int milliseconds = 3000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                await Task.Delay(10);
            }
        }

        [Fact]
        public async Task ScanFindsStreamersAndDropsWeakSignals()
        {
            // The -90 streamer is dropped while -78 and -50 are kept, so the cut-off lies between
            // -90 and -78.
            var found = await Scan(new StandInStreamer("B12", "B12 Garden", -90), new StandInStreamer("210", "210 Lounge", -50), new StandInStreamer("BTR", "BTR Den", -78));

            Assert.Equal(new[] { "210 Lounge", "BTR Den" }, found.Select(d => d.Name));
        }

        [Fact]
        public async Task ConnectReadsIdentityAndStatus()
        {
            // Connect alone fills the information, configuration and control models, so each value
            // below comes from the reads Connect makes.
            var (client, _) = await Connected();

            Assert.Equal(BleConnectState.Connected, client.ConnectState);
            Assert.Equal("210", client.InformationModel.Product);
            Assert.Equal("1.2.3", client.InformationModel.Version);
            Assert.Equal("Lounge", client.ConfigurationModel.DeviceName);
            Assert.False(client.ControlModel.Standby);
            Assert.Equal("Net", client.ControlModel.Legend);
            Assert.Equal("Network", client.ControlModel.Input);
            Assert.Equal("40", client.ControlModel.Volume);
            // VolumeProgress follows Volume as a fraction: "40" gives 0.4, just as "55" gives 0.55
            // further on.
            Assert.Equal(0.4, client.ControlModel.VolumeProgress);

            // Version_BT and Version_Net are checked only after this explicit query, not right
            // after Connect.
            await client.InformationModel.Query_DeviceInformation("210");
            Assert.Equal("2.0.1", client.InformationModel.Version_BT);
            Assert.Equal("3.1.0", client.InformationModel.Version_Net);
            await client.Disconnect();
            Assert.Equal(BleConnectState.Disconnected, client.ConnectState);

            // A B12 reports itself as B12 and is known as BTR.
            (client, _) = await Connected("B12");
            Assert.Equal("BTR", client.InformationModel.Product);
            await client.Disconnect();
        }

        [Fact]
        public async Task ConnectToAStreamerOutOfRangeFails()
        {
            var streamer = new StandInStreamer("210", "210 Attic", -60);
            var device = (await Scan(streamer)).Single();
            // The device was reported while in range, and emptying the list afterwards makes both
            // Connect with the IDevice and ConnectToKnown by its Id fail.
            Radio.Instance.Streamers.Clear();

            var client = new Base();
            Assert.False(await client.Connect(device));
            Assert.False(await client.ConnectToKnown(device.Id));
            Assert.Equal(BleConnectState.Disconnected, client.ConnectState);
            // An empty Received list shows that the failed attempts sent nothing to the streamer.
            Assert.Empty(streamer.Received);
        }

        [Fact]
        public async Task CommandsAndTheirNoticesUpdateTheControlModel()
        {
            var (client, _) = await Connected();
            var control = client.ControlModel;

            // Each command returns once it is accepted, but the model changes only when the
            // streamer's notice arrives, so Until follows each one.
            Assert.True(await control.SelectSourceCommand("5"));
            await Until(() => control.Source == 5 && control.Legend == "Sat");
            Assert.True(await control.SendMSRCommand("VP"));
            await Until(() => control.Volume == "41");
            Assert.True(await control.SendSVNFinalCommand("55"));
            await Until(() => control.Volume == "55" && control.VolumeProgress == 0.55);
            Assert.True(await control.SendMSRCommand("MU"));
            await Until(() => control.Mute && control.Volume == "Mute");
            Assert.True(await control.SendMSRCommand("SB"));
            await Until(() => control.Standby && control.Volume == ".");
            Assert.True(await control.SendMSRCommand("SB"));
            // After the second SB, standby ends with Mute still true, yet Volume reads "55" and
            // not "Mute", and the legend is back to "Sat".
            await Until(() => !control.Standby && control.Mute && control.Volume == "55" && control.Legend == "Sat");

            // Source 12 is refused and Source stays 5; after a full status query, Volume reads
            // "Mute " with a trailing space, unlike the "Mute" the notice set earlier.
            Assert.False(await control.SelectSourceCommand("12"));
            await control.Query_ProductStatus();
            Assert.Equal(5, control.Source);
            Assert.Equal("Mute ", control.Volume);
            await client.Disconnect();
        }

        [Fact]
        public async Task ConfigurationItemsAreReadAndStored()
        {
            var (client, _) = await Connected();
            var config = client.ConfigurationModel;

            await config.Config_GetConfig("210");
            await config.Config_GetWizard();
            Assert.Equal((13, 0, 32, false, true, true, true), (config.VolStart, config.BTVolStart, config.VolMax, config.BTVolCtrl, config.MHR, config.WiFi, config.Wizard));
            // VolStart and VolMax are indexes into the value lists: index 13 of StartVolumeValues
            // gives "40", and index 32 of MaxVolumeValues gives "60".
            Assert.Equal("40", config.StartVolumeValues[config.VolStart]);
            Assert.Equal("60", config.MaxVolumeValues[config.VolMax]);

            // Store_ConfigItem sends the item named by its key using the model's current value,
            // and its result carries the item's display name and a success flag.
            config.DeviceName = "Kitchen Speaker";
            config.VolMax = 71;
            config.MHR = false;
            Assert.Equal("Device Name", (await config.Store_ConfigItem("devicename")).Item);
            Assert.True((await config.Store_ConfigItem("volmax")).Successful);
            Assert.True((await config.Store_ConfigItem("mhr")).Successful);
            // A 33-character name is refused, and so is an unknown key.
            config.DeviceName = new string('x', 33);
            Assert.False((await config.Store_ConfigItem("devicename")).Successful);
            Assert.False((await config.Store_ConfigItem("colour")).Successful);
            Assert.True(await config.Config_WizardComplete());

            // A fresh ConfigurationModel on the same client reads everything again from the
            // streamer, showing that the three stores and Config_WizardComplete persisted.
            var again = new ConfigurationModel(client);
            await again.Config_GetConfig("210");
            await again.Config_GetWizard();
            Assert.Equal(("Kitchen Speaker", 71, false, false), (again.DeviceName, again.VolMax, again.MHR, again.Wizard));

            // A factory reset restores the settings and restarts the streamer, which drops the link.
            Assert.True(await config.FactoryReset());
            // The reset drops the link, and IsRebooting together with Disconnected marks the
            // restart.
            await Until(() => client.DeviceStatusModel.IsRebooting && client.ConnectState == BleConnectState.Disconnected);
            // currentDevice still holds the device after the drop, so ConnectToKnown reconnects by
            // its Id, and the reconnect reads DeviceName back as "Lounge".
            Assert.True(await client.ConnectToKnown(client.currentDevice.Id));
            await again.Config_GetWizard();
            Assert.Equal("Lounge", client.ConfigurationModel.DeviceName);
            Assert.True(again.Wizard);
            await client.Disconnect();
        }

        [Fact]
        public async Task NetworkQueriesAndSettings()
        {
            var (client, _) = await Connected();
            var network = client.NetworkModel;

            await network.Query_Network();
            Assert.Equal((true, "192.168.1.20", "0.0.0.0", ""), (network.LAN_dhcp, network.LAN_ipaddr, network.WAN_ipaddr, network.WAN_ssid));

            var accessPoints = await network.ScanWifi();
            // The found access points are followed by one entry with an empty Ssid and IsOther
            // set; Quality is compared only for the first three.
            Assert.Equal(new[] { "Home", "Cafe Free", "Office", "" }, accessPoints.Select(a => a.Ssid));
            Assert.Equal(new[] { 100, 50, 25 }, accessPoints.Take(3).Select(a => a.Quality));
            Assert.True(accessPoints.Last().IsOther);

            var home = accessPoints[0];
            // A wrong passphrase still gets the request accepted; the failure shows only when
            // WANState turns to "disconnected".
            home.Passphrase = "wrong";
            Assert.True(await network.ConnectToAccessPoint(home));
            await Until(() => network.WANState == "disconnected");
            home.Passphrase = "secret";
            Assert.True(await network.ConnectToAccessPoint(home));
            await Until(() => network.WANState == "connected");
            // The WANState notice carries no address, so Query_WAN and Query_SSID refresh the
            // address and SSID.
            await network.Query_WAN();
            await network.Query_SSID();
            Assert.Equal(("192.168.1.30", "Home"), (network.WAN_ipaddr, network.WAN_ssid));

            // Set_WAN sends the fields as they are set in the model, and the query afterwards
            // shows the static address stored.
            network.WAN_dhcp = false;
            network.WAN_ipaddr = "192.168.1.77";
            Assert.True(await network.Set_WAN());
            await network.Query_WAN();
            Assert.Equal((false, "192.168.1.77"), (network.WAN_dhcp, network.WAN_ipaddr));

            Assert.True(await network.ForgetAccessPoint());
            await Until(() => network.WANState == "disconnected");
            await network.Query_Network();
            Assert.Equal(("0.0.0.0", ""), (network.WAN_ipaddr, network.WAN_ssid));
            await client.Disconnect();
        }

        [Fact]
        public async Task PairedBluetoothPhones()
        {
            var (client, _) = await Connected();
            var phones = client.BluetoothDevicesModel;
            var connected = new List<BluetoothPairedModel>();
            var disconnected = new List<string>();
            // These handlers go on static events, so the finally block removes them even when an
            // assertion throws, keeping them from outliving this test.
            EventHandler<BluetoothPairedModel> onConnected = (s, p) => connected.Add(p);
            EventHandler<string> onDisconnected = (s, a) => disconnected.Add(a);
            BluetoothDevicesModel.DeviceConnectedEvent += onConnected;
            BluetoothDevicesModel.DeviceDisconnectEvent += onDisconnected;
            try
            {
                var list = await phones.GetPairedDevices();
                // Phone A starts connected, and Tablet B is only paired.
                Assert.Equal(new[] { ("Phone A", true), ("Tablet B", false) }, list.Select(p => (p.FriendlyName, p.IsConnected)));
                string a = list[0].Address, b = list[1].Address;

                // The app frees the phone that plays before it connects another.
                Assert.True(await phones.ConnectPariedDevice(b));
                await Until(() => connected.Count == 1);
                // While a is still playing, the connect request for b is accepted, but its event
                // carries an empty Address and IsConnected false.
                Assert.Equal(("", false), (connected[0].Address, connected[0].IsConnected));
                Assert.True(await phones.DisconnectPariedDevice(a));
                await Until(() => disconnected.SequenceEqual(new[] { a }));
                // Only after a has disconnected does a second connect report b as connected, with
                // its address.
                Assert.True(await phones.ConnectPariedDevice(b));
                await Until(() => connected.Count == 2);
                Assert.Equal((b, true), (connected[1].Address, connected[1].IsConnected));

                // Forgetting a leaves only b in the list, and ForgetAllPairedDevices empties it.
                Assert.True(await phones.ForgetPairedDevice(a));
                Assert.Equal(new[] { b }, (await phones.GetPairedDevices()).Select(p => p.Address));
                Assert.True(await phones.ForgetAllPairedDevices());
                Assert.Empty(await phones.GetPairedDevices());
            }
            finally
            {
                BluetoothDevicesModel.DeviceConnectedEvent -= onConnected;
                BluetoothDevicesModel.DeviceDisconnectEvent -= onDisconnected;
            }
            await client.Disconnect();
        }

        [Fact]
        public async Task SourceConfigurationIsReadAndStored()
        {
            var (client, _) = await Connected();
            var sources = client.SourceConfigurationModel;

            await sources.Config_GetSourceConfig("210");
            // Slot 3 starts out with legend "TV", input 0, CType 4 and address 0.
            Assert.Equal(("TV", 0, 4, 0), (sources.SRC_3_Legend, sources.SRC_3_Input, sources.SRC_3_CType, sources.SRC_3_Addr));
            sources.SRC_3_Legend = "Turntable";
            sources.SRC_3_Input = 4;
            sources.SRC_3_Addr = 2;
            Assert.True(await sources.StoreSourceConfig("210"));
            // Preset 0 for a 210 is refused.
            Assert.False(await sources.StoreApplicationConfig("210", 0));

            var again = new SourceConfigurationModel(client);
            await again.Config_GetSourceConfig("210");
            // CType reads 0 after the store, even though the test set only Legend, Input and Addr.
            Assert.Equal(("Turntable", 4, 0, 2), (again.SRC_3_Legend, again.SRC_3_Input, again.SRC_3_CType, again.SRC_3_Addr));
            Assert.True(await client.ControlModel.SelectSourceCommand("3"));
            // Selecting slot 3 shows the new legend, with Input reading "Last Valid" for input 4.
            await Until(() => client.ControlModel.Legend == "Turntable" && client.ControlModel.Input == "Last Valid");
            await client.Disconnect();

            // B12 and BTR take the wizard's presets on slots 2 and 6 and read with their own input list.
            (client, _) = await Connected("B12");
            // Preset 1 is stored under "BTR" on a B12, and reading back with "BTR" shows slot 2 on
            // input 1 and slot 6 on input 0 with CType 4.
            Assert.True(await client.SourceConfigurationModel.StoreApplicationConfig("BTR", 1));
            await client.SourceConfigurationModel.Config_GetSourceConfig("BTR");
            Assert.Equal((1, 0, 4), (client.SourceConfigurationModel.SRC_2_Input, client.SourceConfigurationModel.SRC_6_Input, client.SourceConfigurationModel.SRC_6_CType));
            await client.Disconnect();
        }

        [Fact]
        public async Task FirmwareUpdateRunsToTheRestart()
        {
            var (client, _) = await Connected();
            var update = client.UpdateModel;

            var check = await update.CheckFirmwareUpdate();
            // The check offers 1.3.0 for main and "latest" for net, without an error.
            Assert.Equal(("1.3.0", "latest", false), (check.Main, check.Net, check.IsError));
            var progress = new List<string>();
            // Records each UpdateProgress value as it changes, so the sequence of steps can be
            // compared afterwards.
            update.PropertyChanged += (s, e) => { if (e.PropertyName == "UpdateProgress") progress.Add(update.UpdateProgress); };

            Assert.True(await update.StartUpdate());
            // Like a factory reset, the update ends with a restart that drops the link.
            await Until(() => client.DeviceStatusModel.IsRebooting && client.ConnectState == BleConnectState.Disconnected);
            Assert.Equal(("main", "1.3.0"), (update.UpdateStart.UpdateType, update.UpdateStart.UpdateVersion));
            // Progress is reported in four steps, ending at "100".
            Assert.Equal(new[] { "25", "50", "75", "100" }, progress);
            Assert.Equal("ok", update.UpdateEnd.UpdateComplete);

            // After reconnecting, Version shows 1.3.0, the check reports "latest" for main, and
            // StartUpdate returns false.
            Assert.True(await client.ConnectToKnown(client.currentDevice.Id));
            Assert.Equal("1.3.0", client.InformationModel.Version);
            Assert.Equal("latest", (await update.CheckFirmwareUpdate()).Main);
            Assert.False(await update.StartUpdate());
            await client.Disconnect();
        }

        [Fact]
        public async Task PingKeepsTheLinkAndASilentStreamerDropsIt()
        {
            var (client, streamer) = await Connected();
            Base timedOut = null;
            EventHandler<Base> onTimeOut = (s, b) => timedOut = b;
            PingTimer.PingTimeOutEvent += onTimeOut;
            try
            {
                // The ping succeeds while the streamer is answering.
                Assert.True(await client.SendPNG());

                // The 60-second idle timer's own callback, run now.
                streamer.Answering = false;
                // Reflection reaches Base's private pingTimer field and PingTimer's private
                // SendPing, so renaming either one breaks this test at run time rather than at
                // compile time.
                var pingTimer = typeof(Base).GetField("pingTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
                typeof(PingTimer).GetMethod("SendPing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pingTimer, null);
                // With Answering false the ping gets no reply, and up to 8 s is allowed for the
                // timeout to raise PingTimeOutEvent with this Base and disconnect it.
                await Until(() => client.ConnectState == BleConnectState.Disconnected, 8000);
                Assert.Same(client, timedOut);
            }
            finally
            {
                // PingTimeOutEvent is static, so the handler is removed even if an assertion
                // failed.
                PingTimer.PingTimeOutEvent -= onTimeOut;
                // Ends the reply wait the timed-out ping leaves running.
                client.parse("*AOK");
            }
        }

        [Fact]
        public async Task OneRequestAtATime()
        {
            var (client, streamer) = await Connected();

            // A request made while another waits for its reply waits its turn.
            var first = client.ControlModel.SendMSRCommand("VP");
            // first and query are started without being awaited, so three requests are pending
            // together when the VM command is made.
            var query = client.GetQuery("?SSI");
            Assert.True(await client.ControlModel.SendMSRCommand("VM"));
            Assert.True(await first);
            // The reply text of the SSI query here is a space followed by two quotes.
            Assert.Equal(" \"\"", await query);

            // Skip(3) passes over the first three lines the streamer received during Connect; the
            // rest show the requests went out in the order they were made.
            Assert.Equal(new[] { "#MSR VP", "?SSI", "#MSR VM" }, streamer.Received.Skip(3));
            Assert.Equal(BleConnectState.Connected, client.ConnectState);
            await client.Disconnect();
        }
    }
}
