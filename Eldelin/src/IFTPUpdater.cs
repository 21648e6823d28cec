/*
 * Matches network devices that announce themselves against a list of update rules and either sends
 * a matching device a file or tells it to reboot. Rules are loaded from "Key: Value" text, checked
 * by AddUpdateConfig and kept in order in _upcfgs. The constructor subscribes ev_broadcast to
 * incoming broadcasts, and each broadcast that carries both a discovery item and a query response
 * is tested against the rules; the first rule that matches decides the action. The _updating map
 * and the bUpdatingInProgress flag are shared with the Put callbacks, so only one transfer runs at
 * a time and a device is not sent a second file while its first is still going.
 */
using System;
using System.Collections.Generic;
using Eldelin.IPNP;
using System.IO;
using System.Net;

namespace Eldelin
{
    /// <summary>
    /// One rule: up to three match fields, an optional version ceiling, and what to do with a
    /// device that matches. AddUpdateConfig rejects a rule that leaves all three match fields at
    /// Any.
    /// </summary>
    public class UpdateConfig
    {
        public Serial MatchSerial = Serial.Any;
        public Device MatchDevice = Device.Any;
        public Device MatchDeviceType = Device.Any;
        public string Action = "update";

        /// <summary>
        /// Zero means no version limit. Otherwise a device matches only if its reported
        /// update_version is strictly below this value.
        /// </summary>
        public int MatchVersionBelow;

        /// <summary>
        /// When set, a successful transfer under this rule unsubscribes the updater from broadcasts
        /// and raises Finished.
        /// </summary>
        public bool OnlyUpdateOnce;

        /// <summary>
        /// Called once per transfer to open a new stream, which the Put callbacks close when the
        /// transfer completes or fails.
        /// </summary>
        public UpdateStreamDelegate UpdateFileStream;

        /// <summary>
        /// Checked only to be nonzero for "update" and zero for "reboot". The transfer itself sends
        /// the stream's own Length.
        /// </summary>
        public long UpdateFileSize;
        public string UpdateFileName;
        public string UpdateReason;

		public UpdateConfig()
		{
		}
    }

    public class IFTPUpdater
        : IDisposable
    {
        // List of UpdateConfig objects
        List<UpdateConfig> _upcfgs = new List<UpdateConfig>();

        /// <summary>
        /// Serials with a transfer in flight. An entry is added before Put starts and removed in
        /// both the Completed and the Failed callbacks.
        /// </summary>
        Dictionary<Serial, bool> _updating = new Dictionary<Serial,bool>();

        // config options
        public bool RequireSerialMatch;
        /// <summary>
        /// Compared with the source serial only when RequireSerialMatch is set. Once a rule has
        /// matched, this can still stop the device from being updated.
        /// </summary>
        public Serial UpdateSerial;

        public event EventHandler Error;
        public event EventHandler<long> Progress;
        public event EventHandler Finished;

        /// <summary>
        /// Set for the whole time any transfer runs, so a second device that matches during that
        /// time is ignored, not queued.
        /// </summary>
        bool bUpdatingInProgress;

        public IFTPUpdater()
        {
            IPNP.IO.IncomingBroadcast += new IPNP.IO.IncomingBroadcastHandler(ev_broadcast);
        }

        /// <summary>
        /// A new delegate built over the same method and target compares equal, so removing it
        /// unsubscribes the handler the constructor added.
        /// </summary>
        public void Dispose()
        {
            try
            {
                IPNP.IO.IncomingBroadcast -= new IPNP.IO.IncomingBroadcastHandler(ev_broadcast);
            }
            catch { }
        }

        /// <summary>
        /// Adds every *.update.txt file in the specified directory.
        /// </summary>
        /// <param name="dir"></param>
        public void ScanDirForUpdateConfig(string dir)
        {
            // A file that fails to load or validate is logged and skipped, and the scan goes on
            // with the next file.
            foreach (string file in Directory.GetFiles(dir, "*.update.txt"))
            {
                try
                {
                    Debug.WriteTrace("IPNP updater: " + file);
                    AddUpdateConfigFromFile(file);
                }
                catch (Exception e)
                {
                    Debug.WriteError("IPNP updater: Failed to load configuration from file: " + e.Message);
                }
            }
        }

        public void AddUpdateConfigFromString(string s)
        {
            using (TextReader tr = new StringReader(s))
            {
                AddUpdateConfigFromTextReader(tr);
            }
        }

        /// <summary>
        /// adds an update configuration from a "Key: Value" style text file.
        /// e.g.
        /// 
        /// Serial: 0000000000000000
        /// Device: 00000000000000000000000000000000
        /// DeviceType: 0000
        /// Version: 13131
        /// UpdateReason: Testing
        /// UpdateFilename: fancy_new_file_for_a_room
        /// </summary>
        /// <param name="filename"></param>
        public void AddUpdateConfigFromFile(string filename)
        {
            Debug.WriteTrace("IPNP updater: Loading Config File: " + filename);
            using (TextReader sr = new StreamReader(File.OpenRead(filename)))
            {
                AddUpdateConfigFromTextReader(sr);
            }
        }

        /// <summary>
        /// Builds one rule from every line the reader gives. Lines starting with '#' and blank
        /// lines are skipped, unknown keys are ignored, and the finished rule is then checked by
        /// AddUpdateConfig.
        /// </summary>
        public void AddUpdateConfigFromTextReader(TextReader sr)
        {
            UpdateConfig uc = new UpdateConfig();

            string s;
            while ((s = sr.ReadLine()) != null)
            {
                if (s.Trim().StartsWith("#"))
                    continue;
                if (s.Trim() == "")
                    continue;

                // Splits on the first colon only, so a value that has its own colons stays whole.
                // The key is compared in lower case, but the value keeps its case.
                string[] bits = s.Split(new char[] { ':' }, 2);
                bits[0] = bits[0].Trim().ToLower();
                bits[1] = bits[1].Trim();
                switch (bits[0])
                {
                    case "action":
                        // Only the exact lower-case values "reboot" and "update" are accepted
                        // here. Any other value stops parsing with a FormatException.
                        switch (bits[1])
                        {
                            case "reboot":
                                uc.Action = bits[1];
                                break;
                            case "update":
                                uc.Action = bits[1];
                                break;
                            default:
                                throw new FormatException("unknown action: " + bits[1]);
                        }
                        break;
                    case "serial":
                        uc.MatchSerial = new Serial(bits[1]);
                        break;
                    case "device":
                        uc.MatchDevice = new Device(bits[1]);
                        break;
                    case "devicetype":
                        uc.MatchDeviceType = new Device(bits[1]);
                        break;
                    case "version":
                        uc.MatchVersionBelow = Convert.ToInt32(bits[1]);
                        break;
                    case "onlyupdateonce":
                        // Only the exact value "1" turns this on. Anything else leaves it off.
                        uc.OnlyUpdateOnce = (bits[1] == "1");
                        break;
                    case "updatereason":
                        uc.UpdateReason = bits[1];
                        break;
                    // The file name and size are read now, but the delegate opens the path again
                    // on each transfer, so later changes to the file are sent.
                    case "updatefilename":
                        string fn = bits[1];
                        try
                        {
                            FileInfo fi = new FileInfo(fn);
                            if (!fi.Exists)
                                throw new Exception("updatefilename [" + fn + "] doesn't exist");
                            uc.UpdateFileName = fi.Name;
                            uc.UpdateFileSize = fi.Length;
                            uc.UpdateFileStream = delegate() { return File.OpenRead(fn); };
                        }
                        catch (Exception x)
                        {
                            throw new Exception("failed to load update file[" + fn + "]", x);
                        }
                        break;
                }

            }

            AddUpdateConfig(uc);
        }

        /// <summary>
        /// Adds a rule only if it fits its action. "update" needs a stream, a name, a nonzero size
        /// and a reason. "reboot" must have none of the four.
        /// </summary>
        public void AddUpdateConfig(UpdateConfig uc)
        {
            if (uc.MatchSerial == Serial.Any
                && uc.MatchDevice == Device.Any
                && uc.MatchDeviceType == Device.Any)
            {
                throw new Exception("invalid update configuration; needs at least MatchSerial, MatchDevice, or MatchDeviceType entry.");
            }

            switch (uc.Action.ToLower())
            {
                case "update":
                    if (uc.UpdateFileStream == null)
                        throw new Exception("update configuration is invalid; empty UpdateFileStream");
                    if (uc.UpdateFileName == null)
                        throw new Exception("update configuration is invalid; empty UpdateFileName");
                    if (uc.UpdateFileSize == 0)
                        throw new Exception("update configuration is invalid; empty UpdateFileSize");

                    if (uc.UpdateReason == null)
                        throw new Exception("update configuration is invalid; empty UpdateReason");
                    break;

                case "reboot":
                    if (uc.UpdateFileStream != null)
                        throw new Exception("configuration is invalid; reboot action has UpdateFileStream");
                    if (uc.UpdateFileName != null)
                        throw new Exception("configuration is invalid; reboot action has UpdateFileName");
                    if (uc.UpdateFileSize != 0)
                        throw new Exception("configuration is invalid; reboot action has UpdateFileSize");
                    if (uc.UpdateReason != null)
                        throw new Exception("configuration is invalid; reboot action has UpdateReason");
                    break;

                default:
                    throw new Exception("update configuration is invalid; invalid action");
            }

            // Rules are kept in the order added, and ev_broadcast uses the first one that matches,
            // so an earlier, broader rule hides later ones.
            _upcfgs.Add(uc);
        }

        public void ClearUpdateConfigs()
        {
            _upcfgs.Clear();
        }

        /// <summary>
        /// Called for each incoming broadcast. It picks the first matching rule and then starts a
        /// Put or sends a reboot command.
        /// </summary>
        void ev_broadcast(IPAddress src_addr, Serial src_serial, Device src_devid, IPNP.Items items)
        {
            IPNP.DiscoveryItem disc = items.GetDiscoveryItem();

            // we only care about discoveries
            if (disc == null)
                return;

            // The device's version comes from this response. Without one the broadcast is ignored.
            IPNP.QueryResponseItem respitem = items.GetQueryResponseItem();
            if (respitem == null)
                return;

            // default to a really big number
            int version = int.MaxValue;
            
            try
            {
                // If "update_version" is missing or not a number, version stays at int.MaxValue. A
                // rule with a version ceiling then cannot match, because MaxValue is never below
                // it, while a rule with MatchVersionBelow 0 still can.
                version = Convert.ToInt32(respitem.GetResponse("update_version"));
            }
            catch { }

            UpdateConfig ucpkg = null;
            foreach (UpdateConfig uc in _upcfgs)
            {
                // first, match serial
                if (uc.MatchSerial != Serial.Any && uc.MatchSerial != src_serial)
                {
                    // no match
                    Console.WriteLine("  out because of serial match dev:{0} vs uc:{1} action:{2}", src_serial, uc.MatchSerial, uc.Action);
                    continue;
                }

                // second, match device
                if (uc.MatchDevice != Device.Any && uc.MatchDevice != src_devid)
                {
                    continue;
                }

                // third, match the devicetype (e.g. goatbox)
                if (uc.MatchDeviceType != Device.Any && uc.MatchDeviceType != disc.DeviceType)
                {
                    continue;
                }

                // now, match the version below (e.g. only update if the version is lower)
                if (uc.MatchVersionBelow != 0)
                {
                    // For example, with a ceiling of 13131 a device reporting 13000 matches, and
                    // one reporting 13131 or higher goes on to the next rule.
                    if (version >= uc.MatchVersionBelow)
                        continue;
                }

                ucpkg = uc;
                break;
            }

            if (ucpkg == null)
                return;

            // what was the decision with the configuration information?
            string decision = "";
            // The decision text is used only in the trace line written when a transfer starts.
            if (ucpkg.MatchVersionBelow == 0)
            {
                if (decision != "") decision += ", ";
                decision += "forced version match";
            }

            if (ucpkg.OnlyUpdateOnce)
            {
                if (decision != "") decision += ", ";
                decision += "only update once";
            }

            // Checked after rule selection, so a mismatch here drops the broadcast entirely; no
            // later rule is tried.
            if (RequireSerialMatch && UpdateSerial != src_serial)
                return;

            if (ucpkg.Action == "update")
            {
                // The per-serial check comes before the global flag, so a device whose transfer is
                // still running is logged as already updating.
                if (_updating.ContainsKey(src_serial))
                {
                    Console.WriteLine("  out because already updating");
                    return;
                }

                // right now, only update on once for all devices.
                if (bUpdatingInProgress)
                    return;

                // Both marks are set before the stream is opened and Put is started, and the
                // callbacks clear both.
                bUpdatingInProgress = true;
                _updating[src_serial] = true;

                Debug.WriteTrace(string.Format("UPDATE: Starting transfer to: serial({0}), devid({1}), v{2} w/ {3}/{4} - {5}",
                    src_serial, src_devid, version, ucpkg.UpdateReason, ucpkg.UpdateFileName, decision));

                Stream s = ucpkg.UpdateFileStream();

                // The size passed is the stream's current Length, not the UpdateFileSize recorded
                // when the rule was loaded.
                IFTP.Put p = new IFTP.Put(src_serial,
                                          src_devid,
                                          s, ucpkg.UpdateFileName,
                                          s.Length, ucpkg.UpdateReason);

                p.Completed += delegate(long l, TimeSpan t)
                {
                    s.Close();
                    try { _updating.Remove(src_serial); }
                    catch { }

                    Debug.WriteTrace(string.Format("UPDATE: Success transfering {0} bytes in {1}ms", l, t.TotalMilliseconds));

                    // Unsubscribing here means no further broadcasts are handled by this instance,
                    // so no later rule is applied.
                    if (ucpkg.OnlyUpdateOnce)
                    {
                        IPNP.IO.IncomingBroadcast -= ev_broadcast;
                        if (Finished != null)
                            Finished.Invoke(this, EventArgs.Empty);
                    }

                    // The flag is cleared last, after the stream is closed and the serial removed,
                    // so another device can start a transfer.
                    bUpdatingInProgress = false;
                };

                // On failure the serial is removed, so the same device can be tried again on its
                // next matching broadcast.
                p.Failed += delegate(string e)
                {
                    s.Close();
                    try { _updating.Remove(src_serial); }
                    catch { }

                    Debug.WriteWarning(string.Format("UPDATE: Failed to transfer: {0}", e));
                    bUpdatingInProgress = false;
                    ucpkg = null;

                    if (Error != null)
                        Error.Invoke(this, EventArgs.Empty);
                };

                // Forwards each byte count reported by Put to this updater's Progress event.
                p.Progress += delegate(long bytes_sent)
                {
                    Console.WriteLine("sent {0} bytes to {1}/{2}", bytes_sent, src_serial, src_devid);
                    if (Progress != null)
                        Progress.Invoke(this, bytes_sent);
                };

                p.Start();
            }
            else if (ucpkg.Action == "reboot")
            {
                // A reboot uses neither in-progress mark, so it is sent again each time a matching
                // broadcast arrives. Each command goes out under a new Device built from a fresh
                // Guid.
                IPNP.Utils.SendCommandNoAck(new Device(Guid.NewGuid()), src_serial, Eldelin.IPNP.Devices.Goer, "reboot", null);
            }
        }
    }
}
