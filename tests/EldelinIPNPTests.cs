/*
 * Exercises the Eldelin IPNP layer within one process over loopback: App() brings up the
 * process-wide IO, and each Endpoint built by Zone sits on its own 127.0.0.x address and is
 * started against that IO's endpoint. Announce builds a discovery item plus query responses from
 * name/value pairs, and WaitFor polls in 20 ms steps. The tests cover requests and replies between
 * endpoints, DeviceTracker's list of announced devices, IFTP file transfer to a Listener, and
 * IFTPUpdater acting on announcements. IO and DeviceTracker are shared, so the handlers attached
 * to them filter by serial and are detached afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Eldelin;
using Eldelin.IPNP;
using Xunit;

namespace Tests
{
    public class EldelinIPNPTests
    {
        static readonly IPAddress Loop = IPAddress.Loopback;

        /// <summary>The process's IO on loopback (a port chosen at run time unless already open).</summary>
        static IPEndPoint App()
        {
            // Only the first call configures IO on loopback with port 0; later calls reuse what is
            // bound, and the port is read back from LocalEndPoint either way.
            if (IO.LocalEndPoint == null)
            {
                IO.BindAddress = Loop;
                IO.BroadcastAddress = Loop;
                IO.Port = 0;
            }
            IO.Init();
            return new IPEndPoint(Loop, IO.LocalEndPoint.Port);
        }

        /// <summary>A device endpoint on its own loopback address, announcing to the app.</summary>
        static Endpoint Zone(string serial, string addr, params Device[] ids)
        {
            var ep = new Endpoint();
            foreach (var id in ids)
                ep.AddDeviceID(id);
            // Device ids are added before Start; the third argument is the app's endpoint from
            // App(), which also brings IO up first.
            ep.Start(new Serial(serial), new IPEndPoint(IPAddress.Parse(addr), 0), App());
            return ep;
        }

        /// <summary>
        /// kv holds name/value pairs read two at a time, so ("model", " 251 ") becomes one
        /// response; an odd count would index past the end.
        /// </summary>
        static Items Announce(Device id, Device type, int version, params string[] kv)
        {
            var q = new QueryResponseItem();
            for (int i = 0; i < kv.Length; i += 2)
                q.SetResponse(kv[i], kv[i + 1]);
            return new Items(new DiscoveryItem(id, type, version), q);
        }

        static void WaitFor(Func<bool> cond, int ms = 3000)
        {
            // Up to ms/20 sleeps of 20 ms, 150 for the default 3000 ms, then a final assert so a
            // timeout fails the test.
            for (int i = 0; i < ms / 20 && !cond(); i++)
                Thread.Sleep(20);
            Assert.True(cond());
        }

        // Query, command with and without reply, and a transaction between two endpoints; a
        // reply reaches its callback once; requests for a device id not there are not delivered.
        [Fact]
        public void QueryCommandAndTransaction()
        {
            var me = new Device(Guid.NewGuid());
            var id = new Device(Guid.NewGuid());
            var zone = Zone("IPNPTEST0001", "127.0.0.2", id);
            var seen = new List<string>();
            // Queries are answered with v-name values and commands with their own name as status;
            // each command is logged as command:name=value,...: for the order check at the end.
            zone.IncomingMessage += (tid, addr, ss, sd, dd, items) =>
            {
                var reply = new Items();
                foreach (var item in items)
                {
                    if (item is QueryItem)
                    {
                        var r = new QueryResponseItem();
                        foreach (var n in ((QueryItem)item).Names)
                            r.SetResponse(n, "v-" + n);
                        reply.Add(r);
                    }
                    else if (item is CommandItem)
                    {
                        var c = (CommandItem)item;
                        lock (seen) seen.Add(c.Command + ":" + string.Join(",", c.Params.Select(p => p.Key + "=" + c.GetParam(p.Key))) + ":");
                        var r = new CommandResponseItem();
                        r.SetResponse("status", c.Command);
                        reply.Add(r);
                    }
                }
                zone.Respond(tid, id, ss, sd, reply);
                // The same reply is sent a second time; the asserts on acks and replies check that
                // a duplicate reaches its callback only once.
                zone.Respond(tid, id, ss, sd, reply);
            };
            var heard = false;
            // IO is process-wide, so only this zone's serial counts; the test waits for its
            // broadcast before addressing that serial and removes the handler after.
            IO.IncomingBroadcastHandler onb = (a, s, d, items) => { if (s == new Serial("IPNPTEST0001")) heard = true; };
            IO.IncomingBroadcast += onb;
            zone.Broadcast(id, Announce(id, Devices.Solo, 1));
            WaitFor(() => heard);
            IO.IncomingBroadcast -= onb;

            QueryResponseItem qr = null;
            Eldelin.IPNP.Utils.SendQuery(me, new Serial("IPNPTEST0001"), id, new[] { "ip", "dns" }, (s, d, items) => qr = items.GetQueryResponseItem());
            WaitFor(() => qr != null);
            Assert.Equal("v-dns", qr.GetResponse("dns"));

            // Sent to an id the zone does not have, so "lost" never appears in seen.
            Eldelin.IPNP.Utils.SendCommandNoAck(me, new Serial("IPNPTEST0001"), new Device(Guid.NewGuid()), "lost", null);
            Eldelin.IPNP.Utils.SendCommandNoAck(me, new Serial("IPNPTEST0001"), id, "reboot", null);
            var acks = 0;
            Serial from = Serial.Any;
            Eldelin.IPNP.Utils.SendCommandAck(me, new Serial("IPNPTEST0001"), id, "config_set", new[] { "ip", "10.0.0.9", "dhcp", "0" }, (s, d, items) =>
            {
                Interlocked.Increment(ref acks);
                from = s;
                Assert.Equal(id, d);
                Assert.Equal("config_set", items.GetCommandResponseItem().GetResponse("status"));
            });
            var replies = new List<Items>();
            // Both commands travel in one transaction and come back as a single reply of two
            // items.
            new Transaction(me, new Serial("IPNPTEST0001"), id, new Items(new CommandItem("set_dhcp"), new CommandItem("reboot")), (s, d, items) => { lock (replies) replies.Add(items); }).Send();
            WaitFor(() => { lock (replies) return replies.Count == 1; });
            // Gives the duplicate responses 200 ms to arrive before acks and replies are counted.
            Thread.Sleep(200);
            Assert.Equal(1, acks);
            Assert.Equal(new Serial("IPNPTEST0001"), from);
            Assert.Single(replies);
            Assert.Equal(2, replies[0].Count);
            lock (seen)
                Assert.Equal(new[] { "reboot::", "config_set:ip=10.0.0.9,dhcp=0:", "set_dhcp::", "reboot::" }, seen);
            zone.Close();
        }

        // The tracker adds zones from their announcements, orders the main device of a box
        // first, keeps a refreshed zone and drops a silent one after 9 s.
        [Fact]
        public void TrackerAddsOrdersAndExpiresZones()
        {
            DeviceTracker.Instance.Init();
            var added = new List<Dev>();
            var removed = new List<Dev>();
            // DeviceTracker is a shared singleton that other tests' zones reach too, so both
            // handlers keep only serials starting IPNPTRK and are removed in finally.
            DeviceTracker.DeviceHandler onAdd = (t, d) => { if (d.Serial.ToString().StartsWith("IPNPTRK")) lock (added) added.Add(d); };
            DeviceTracker.DeviceHandler onRemove = (t, d) => { if (d.Serial.ToString().StartsWith("IPNPTRK")) lock (removed) removed.Add(d); };
            DeviceTracker.Instance.DeviceAdded += onAdd;
            DeviceTracker.Instance.DeviceRemoved += onRemove;
            try
            {
                var main = new Device(Guid.NewGuid());
                var audio = new Device(Guid.NewGuid());
                var box = Zone("IPNPTRK00001", "127.0.0.3", main, audio);
                // The tracker takes Model from model trimmed (" 251 " to "251"), Version from
                // update_version (1234, not the discovery version 1000) and Port from tcp_port.
                var mainAnn = Announce(main, Devices.M251, 1000, "model", " 251 ", "configuration_type", UID.EncodeGUID(ConfigurationType.M251),
                    "update_version", "1234", "tcp_port", "9014", "zone_name", "Kitchen", "descriptive_name", "Main");
                // The audio device announces first, yet the main device sorts first under Dev's
                // ordering.
                box.Broadcast(audio, Announce(audio, Devices.AudioEndpoint, 7, "configuration_type", UID.EncodeGUID(ConfigurationType.SourceAudioEndpoint)));
                box.Broadcast(main, mainAnn);
                WaitFor(() => { lock (added) return added.Count == 2; });

                var m = added.Single(d => d.ID == main);
                Assert.IsType<DevM251>(m);
                Assert.Equal("251", m.Model);
                Assert.Equal(1234, m.Version);
                Assert.Equal(9014, m.Port);
                Assert.Equal("Kitchen", m.ZoneName);
                Assert.Equal(IPAddress.Parse("127.0.0.3"), m.IP);
                Assert.True(m.IsMainDevice);
                Assert.Equal("AudioEndpoint", added.Single(d => d.ID == audio).DeviceTypeString);
                Assert.Same(m, added.OrderBy(d => d).First());
                // Announcing again refreshes the same object: no second add, and Version then
                // reads 1000, the discovery item's version.
                box.Broadcast(main, mainAnn);
                WaitFor(() => m.Version == 1000);
                Assert.Equal(2, added.Count);

                // The main device keeps announcing; the audio device falls silent.
                var until = DateTime.Now.AddSeconds(14);
                // For up to 14 s the main device is rebroadcast every second, and the loop ends as
                // soon as one removal is seen.
                while (DateTime.Now < until)
                {
                    box.Broadcast(main, mainAnn);
                    lock (removed) if (removed.Count == 1) break;
                    Thread.Sleep(1000);
                }
                lock (removed)
                    Assert.Equal(new[] { audio }, removed.Select(d => d.ID));
                // The refreshed main device is still the same instance in the tracker.
                Assert.Same(m, DeviceTracker.Instance[main]);
                box.Close();
            }
            finally
            {
                DeviceTracker.Instance.DeviceAdded -= onAdd;
                DeviceTracker.Instance.DeviceRemoved -= onRemove;
            }
        }

        class Receiver : Eldelin.IFTP.Listener
        {
            public readonly List<Eldelin.IFTP.Get> Gets = new List<Eldelin.IFTP.Get>();
            public Receiver(Device dev) : base(dev) { }
            /// <summary>
            /// Records every incoming Get and rejects only a file named refused.bin by returning
            /// false.
            /// </summary>
            protected override bool OnNewFile(Eldelin.IFTP.Get g) { lock (Gets) Gets.Add(g); return g.FileName != "refused.bin"; }
        }

        // A file put to a listener arrives whole; a refused file fails the put; a sender lost
        // mid-transfer fails the receiving side.
        [Fact]
        public void FileTransferOverIPNP()
        {
            App();
            var dev = new Device(Guid.NewGuid());
            // dev is registered on the process's IO and rx listens for it, so the Puts below
            // addressed to dev reach OnNewFile.
            IO.AddDeviceID(dev);
            var rx = new Receiver(dev);

            var data = new byte[5000];
            // Seeded with 1, so the 5000 bytes are the same on each run.
            new Random(1).NextBytes(data);
            var put = new Eldelin.IFTP.Put(Debug.Serial, dev, new MemoryStream(data), "fw.bin", data.Length, "test");
            long done = -1;
            var progress = new List<long>();
            put.Progress += b => progress.Add(b);
            put.Completed += (size, t) => done = size;
            put.Start();
            WaitFor(() => done == 5000);
            var g = rx.Gets.Single(x => x.FileName == "fw.bin");
            Assert.Equal("test", g.Reason);
            Assert.Equal(data, g.Buffer);
            // Progress comes per 1024-byte block: four full blocks, then 5000 after the last 904
            // bytes.
            Assert.Equal(new long[] { 1024, 2048, 3072, 4096, 5000 }, progress);

            string failed = null;
            var refused = new Eldelin.IFTP.Put(Debug.Serial, dev, new MemoryStream(data), "refused.bin", data.Length, "test");
            refused.Failed += r => failed = r;
            refused.Start();
            WaitFor(() => failed != null);
            // The rejection from OnNewFile reaches the sender's Failed as this text.
            Assert.Equal("In response to start transfer, got: reject", failed);

            // A peer that starts a transfer, sends one block and is gone.
            var peer = Zone("IPNPPEER0001", "127.0.0.4");
            var start = new CommandItem("eldelin.iftp.start");
            start.SetParam("reason", "r");
            start.SetParam("filename", "half.bin");
            start.SetParam("size", "2048");
            string fileid = null;
            peer.Request(dev, Debug.Serial, dev, new Items(start), (s, d, items) => fileid = items.GetCommandResponseItem().GetResponse("fileid"));
            WaitFor(() => fileid != null);
            var half = rx.Gets.Single(x => x.FileName == "half.bin");
            string why = null;
            half.Failed += r => why = r;
            var chunk = new CommandItem("eldelin.iftp.data");
            chunk.SetParam("fileid", fileid);
            chunk.SetParam("offset", "0");
            chunk.SetParam("data", new byte[1024]);
            string status = null;
            peer.Request(dev, Debug.Serial, dev, new Items(chunk), (s, d, items) => status = items.GetCommandResponseItem().GetResponse("status"));
            WaitFor(() => status == "continue");
            // With no second block, the receiving Get fails with timeout within 4 s.
            WaitFor(() => why != null, 4000);
            Assert.Equal("timeout", why);
            status = null;
            // The same block sent after the timeout is answered with error.
            peer.Request(dev, Debug.Serial, dev, new Items(chunk), (s, d, items) => status = items.GetCommandResponseItem().GetResponse("status"));
            WaitFor(() => status != null);
            Assert.Equal("error", status);
            peer.Close();
        }

        // Update configs are read from *.update.txt, bad ones rejected; a matching
        // announcement below the version gets the configured action.
        [Fact]
        public void UpdaterReadsAndRejectsConfigs()
        {
            // A unique directory under the temp path, deleted recursively in finally.
            var dir = Path.Combine(Path.GetTempPath(), "eldelin-upd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "fw.mfu"), "firmware");
                File.WriteAllText(Path.Combine(dir, "good.update.txt"), "# reboot old solos\nAction: reboot\nSerial: IPNPUPD00001\nVersion: 2000\n");
                File.WriteAllText(Path.Combine(dir, "bad.update.txt"), "Action: reboot\nSerial: IPNPUPD00002\nUpdateReason: not for a reboot\n");
                File.WriteAllText(Path.Combine(dir, "ignored.txt"), "Action: reboot\nSerial: IPNPUPD00003\n");

                var up = new IFTPUpdater();
                // Only *.update.txt files are read: good asks a reboot for IPNPUPD00001 below
                // version 2000, bad pairs a reboot with an UpdateReason and is rejected, and
                // ignored.txt is not read.
                up.ScanDirForUpdateConfig(dir);
                up.AddUpdateConfigFromString("DeviceType: 0300\nVersion: 5\nUpdateReason: r\nUpdateFilename: " + Path.Combine(dir, "fw.mfu") + "\n");
                Assert.Throws<FormatException>(() => up.AddUpdateConfigFromString("Action: explode\nSerial: X\n"));
                // An unknown Action gives FormatException; a Version with no Serial, an
                // UpdateReason with no file, and a missing update file each give a plain
                // Exception, which xUnit's Assert.Throws matches by exact type, not by subclass.
                Assert.Throws<Exception>(() => up.AddUpdateConfigFromString("Version: 5\nAction: reboot\n"));
                Assert.Throws<Exception>(() => up.AddUpdateConfigFromString("Serial: X\nUpdateReason: r\n"));
                Assert.Throws<Exception>(() => up.AddUpdateConfigFromString("Serial: X\nUpdateFilename: " + Path.Combine(dir, "missing.mfu") + "\n"));

                var reboots = new List<string>();
                Endpoint[] zones = new Endpoint[3];
                for (int i = 0; i < 3; i++)
                {
                    var serial = "IPNPUPD0000" + (i + 1);
                    var id = new Device(Guid.NewGuid());
                    // Each zone endpoint carries the Goer id but announces a fresh id as a Solo
                    // with update_version 1500, and records the command of the first item of any
                    // message it receives.
                    zones[i] = Zone(serial, "127.0.0." + (5 + i), Devices.Goer);
                    zones[i].IncomingMessage += (tid, a, ss, sd, dd, items) => { lock (reboots) reboots.Add(serial + ":" + ((CommandItem)items.First()).Command); };
                    zones[i].Broadcast(id, Announce(id, Devices.Solo, 1, "update_version", "1500"));
                }
                WaitFor(() => { lock (reboots) return reboots.Count > 0; });
                // Only IPNPUPD00001 matches a loaded config whose version 2000 is above 1500, so
                // only it is told to reboot; 300 ms more gives any other message time to arrive.
                Thread.Sleep(300);
                Assert.Equal(new[] { "IPNPUPD00001:reboot" }, reboots);
                up.Dispose();
                foreach (var z in zones)
                    z.Close();
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
