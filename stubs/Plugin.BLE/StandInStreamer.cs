// STAND-IN: a plain stand-in for the Bluetooth LE streamer (products 210, B12 and BTR), a device
// that can't be had here. The radio of this Plugin.BLE replacement finds it: it advertises the
// discovery service, offers the one write/notify characteristic and speaks the line protocol that
// ControlBLE defines. Lines from the app end in LF (a CR before it is dropped); replies and notices
// go back as LF-ended lines cut into notifications of at most the agreed MTU. It keeps its state
// (identity, standby, source, volume, mute, configuration items, sources, network, paired phones,
// firmware) and computes every reply from it.
// Which streamers are in range is the setting PLUGIN_BLE_STREAMERS:
//   "product,name,rssi;product,name,rssi" e.g. "210,210 Lounge,-50;B12,B12 Kitchen,-90"
// Without it there is one 210 named "210 Streamer" at -50 dBm.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Plugin.BLE
{
    internal sealed class StandInStreamer
    {
        internal static readonly Guid AdvertisedService = Guid.Parse("bc2f4cc6-aaef-4351-9034-d66268656c75");
        internal static readonly Guid Service = Guid.Parse("bc2f4cc6-aaef-4351-9034-d66268e328f0");
        internal static readonly Guid Characteristic = Guid.Parse("06d1e5e7-79ad-4a71-8faa-373789f7d93c");
        internal const int MaxMtu = 20;

        internal static List<StandInStreamer> FromSetting(string setting)
        {
            if (string.IsNullOrWhiteSpace(setting))
                setting = "210,210 Streamer,-50";
            return setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Split(','))
                .Select(f => new StandInStreamer(f[0].Trim(), f.Length > 1 ? f[1].Trim() : f[0].Trim(), f.Length > 2 ? int.Parse(f[2]) : -50))
                .ToList();
        }

        internal readonly Guid Id = Guid.NewGuid();
        internal readonly string Name;
        internal readonly int Rssi;
        internal readonly string Product;
        internal readonly Peripheral Peripheral;
        internal int Mtu = MaxMtu;
        /// <summary>False: the streamer has stopped answering (lines are still received, nothing comes back).</summary>
        internal volatile bool Answering = true;
        /// <summary>Every line received, in order.</summary>
        internal readonly List<string> Received = new List<string>();
        /// <summary>Milliseconds between a command's reply and the notices that follow it.</summary>
        internal int NoticeDelay = 20;
        /// <summary>Milliseconds from a WPS start until the access point answers.</summary>
        internal int WpsDuration = 15000;

        readonly object gate = new object();
        readonly List<byte> input = new List<byte>();
        Task sending = Task.CompletedTask;

        // Identity and firmware
        readonly string serial;
        string version = "1.2.3", versionBT = "2.0.1", versionNet = "3.1.0";
        string updateMain = "1.3.0", updateNet = "latest";

        // Control
        bool standby, mute;
        int source = 2, volume = 40;
        string liveInput;

        // Configuration items and the twelve source slots
        readonly Dictionary<string, string> config = new Dictionary<string, string>();
        readonly string[] inputs = new string[12], legends = new string[12], commsTypes = new string[12], addresses = new string[12];

        // Network: mode 0 = DHCP
        readonly Net lan = new Net { Mode = 0, Ip = "192.168.1.20", Mac = "00:1A:2B:00:00:01" };
        readonly Net wan = new Net { Mode = 0, Ip = "0.0.0.0", Mac = "00:1A:2B:00:00:02" };
        string ssid = "";
        readonly List<(string Ssid, int Level, string Security, string Passphrase)> accessPoints = new List<(string, int, string, string)>
        {
            ("Home", 80, "WPA2", "secret"), ("Cafe Free", 40, "OPEN", ""), ("Office", 20, "WPA/WPA2", "office1")
        };

        // Paired phones
        readonly List<Phone> phones = new List<Phone>();

        sealed class Net { public int Mode; public string Ip, Mask = "255.255.255.0", Gateway = "192.168.1.1", Dns1 = "192.168.1.1", Dns2 = "8.8.8.8", Mac; }
        sealed class Phone { public string Address, Name; public bool Connected; }

        internal StandInStreamer(string product, string name, int rssi)
        {
            Product = product;
            Name = name;
            Rssi = rssi;
            serial = "SN" + (Id.GetHashCode() & 0xFFFF).ToString("X4");
            Peripheral = new Peripheral(this);
            Defaults();
        }

        /// <summary>Factory settings.</summary>
        void Defaults()
        {
            string[] defaultLegends = { "CD", "Radio", "Net", "TV", "Tape", "Sat", "Disc", "Cable", "DVD", "PVR", "USB", "Game" };
            for (int i = 0; i < 12; i++)
            {
                inputs[i] = Product == "210" ? "NW" : (i == 2 ? "BT" : "OT");
                legends[i] = defaultLegends[i];
                commsTypes[i] = inputs[i] == "OT" ? "NC" : "4C";
                addresses[i] = "1A";
            }
            config["devicename"] = Name.Length > 4 && Name.StartsWith(Product) ? Name.Substring(Product.Length + 1) : Name;
            config["volstart"] = "40";
            config["btvolstart"] = "27";
            config["volmax"] = "60";
            config["btvolctrl"] = "off";
            config["mhr"] = "on";
            config["wizard"] = "on";
            if (Product == "210")
                config["wifi"] = "on";
            phones.Clear();
            phones.Add(new Phone { Address = "00:11:22:33:44:01", Name = "Phone A", Connected = true });
            phones.Add(new Phone { Address = "00:11:22:33:44:02", Name = "Tablet B" });
        }

        /// <summary>Bytes written by the app: collects them into lines and handles each complete one.</summary>
        internal void Receive(byte[] data)
        {
            var lines = new List<string>();
            lock (gate)
            {
                foreach (byte b in data)
                {
                    if (b != 0x0A)
                    {
                        input.Add(b);
                        continue;
                    }
                    lines.Add(Encoding.UTF8.GetString(input.ToArray()).TrimEnd('\r'));
                    input.Clear();
                }
            }
            foreach (var line in lines)
            {
                lock (Received)
                    Received.Add(line);
                if (Answering)
                    Handle(line);
            }
        }

        /// <summary>Sends a line: LF-ended, in notifications of at most Mtu bytes, after all earlier ones.</summary>
        void Send(string line)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            lock (gate)
                sending = sending.ContinueWith(_ =>
                {
                    for (int i = 0; i < bytes.Length; i += Mtu)
                        Peripheral.Characteristic.Notify(bytes.Skip(i).Take(Mtu).ToArray());
                });
        }

        /// <summary>Notices that follow a reply: the first after steps × NoticeDelay, the others NoticeDelay apart.</summary>
        void Later(int steps, params string[] lines)
        {
            Task.Run(async () =>
            {
                await Task.Delay(NoticeDelay * steps);
                foreach (var line in lines)
                {
                    if (Answering)
                        Send(line);
                    await Task.Delay(NoticeDelay);
                }
            });
        }

        static string[] Fields(string text) =>
            Regex.Matches(text, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

        static string Q(string value) => "\"" + value + "\"";

        void Handle(string line)
        {
            if (line.Length < 4)
            {
                Send("*ERR");
                return;
            }
            string tag = line.Substring(0, 4).ToUpperInvariant();
            string[] f = Fields(line.Substring(4));
            // One answer at a time: a block's rows and its closing line go out together, so the
            // answer to another writer never lands inside it.
            lock (config)
                Send((line[0] == '?' ? Query(tag, f) : line[0] == '#' ? Command(tag, f) : null) ?? "*ERR");
        }

        string Status() => $"{Q(legends[source])} {liveInput ?? inputs[source]} {(mute ? 1 : 0)} {volume}";

        string NetLine(Net n) => $"{n.Mode} {Q(n.Ip)} {Q(n.Mask)} {Q(n.Gateway)} {Q(n.Dns1)} {Q(n.Dns2)} {Q(n.Mac)}";

        string Block(IEnumerable<string> rows)
        {
            Send("*DAF");
            foreach (var row in rows)
                Send(row);
            return "*DAS";
        }

        string Query(string tag, string[] f)
        {
            string arg = f.Length > 0 ? f[0] : null;
            switch (tag)
            {
                case "?PID":
                    if (arg == null) return $"*PID {serial} {Product} {version}";
                    if (arg == "bt") return $"*PID {versionBT}";
                    if (arg == "net" && Product == "210") return $"*PID {serial} {Product} {versionNet}";
                    return null;
                case "?PGS":
                    return $"*PGS {(standby ? 1 : 0)} {source} {Status()}";
                case "?CGV":
                    return arg != null && config.TryGetValue(arg, out var value) ? "*CGV " + Q(value) : null;
                case "?CGS":
                    return Block(Enumerable.Range(0, 12).Select(i => $"{i} {Q(inputs[i])} {Q(legends[i])} {Q(commsTypes[i])} {Q(addresses[i])}"));
                case "?BPL":
                    return Block(phones.Select(p => $"{Q(p.Address)} {Q(p.Name)} {(p.Connected ? 1 : 0)}"));
                case "?LAN":
                    return Product == "210" ? "*LAN " + NetLine(lan) : null;
                case "?WAN":
                    return Product == "210" ? "*WAN " + NetLine(wan) : null;
                case "?SSI":
                    return Product == "210" ? "*SSI " + Q(ssid) : null;
                case "?APL":
                    return Block(Product == "210" && config["wifi"] == "on" ? accessPoints.Select(a => $"{Q(a.Ssid)} {a.Level} {a.Security}") : new string[0]);
                case "?FUA":
                    if (arg == null) return $"*FUA {updateMain} {updateNet}";
                    if (arg == "0") return "*FUA " + updateMain;
                    if (arg == "1") return "*FUA " + updateNet;
                    return null;
            }
            return null;
        }

        string Command(string tag, string[] f)
        {
            string arg = f.Length > 0 ? f[0] : null;
            switch (tag)
            {
                case "#PNG":
                    return "*AOK";
                case "#MSR":
                    return Remote(arg);
                case "#SRC":
                    if (!int.TryParse(arg, out int n) || n < 0 || n > 11) return null;
                    source = n;
                    standby = false;
                    liveInput = null;
                    Later(1, $"!SRC {source} {Status()}");
                    return "*AOK";
                case "#SAI":
                    if (arg != "BT" || standby) return null;
                    liveInput = arg;
                    Later(1, $"!SRC {source} {Status()}");
                    return "*AOK";
                case "#SVN":
                    if (!int.TryParse(arg, out int v) || v < 0 || v > 99 || standby) return null;
                    volume = v;
                    Later(1, $"!VMU {(mute ? 1 : 0)} {volume}");
                    return "*AOK";
                case "#CSV":
                    return f.Length == 2 && Valid(arg, f[1]) ? Store(arg, f[1]) : null;
                case "#CSS":
                    return SourceSlot(f);
                case "#FRS":
                    Defaults();
                    Later(1, "!BYE");
                    return "*AOK";
                case "#BPC":
                case "#BPD":
                case "#BPF":
                    return Phones(tag, arg);
                case "#LIP":
                case "#WIP":
                    return Addressing(tag == "#LIP" ? lan : wan, tag == "#LIP" ? "!LAN" : "!WAN", f);
                case "#APC":
                case "#APF":
                case "#WPS":
                case "#P2P":
                    return WiFi(tag, f);
                case "#FUP":
                    return Update(arg);
            }
            return null;
        }

        string Remote(string key)
        {
            string vmu() => $"!VMU {(mute ? 1 : 0)} {volume}";
            switch (key)
            {
                case "SB":
                    standby = !standby;
                    liveInput = null;
                    Later(1, standby ? "!OFF" : $"!SRC {source} {Status()}");
                    return "*AOK";
                case "DI":
                    return "*AOK";
                case "MU":
                case "VP":
                case "VM":
                    if (standby) return "*AOK";
                    if (key == "MU") mute = !mute;
                    else volume = Math.Max(0, Math.Min(99, volume + (key == "VP" ? 1 : -1)));
                    Later(1, vmu());
                    return "*AOK";
            }
            return null;
        }

        bool Valid(string key, string value)
        {
            switch (key)
            {
                case "devicename": return value.Length > 0 && value.Length <= 32;
                case "volstart":
                case "btvolstart": return int.TryParse(value, out int s) && s >= 27 && s <= 87;
                case "volmax": return int.TryParse(value, out int m) && m >= 28 && m <= 99;
                case "btvolctrl":
                case "mhr":
                case "wizard": return value == "on" || value == "off";
                case "wifi": return Product == "210" && (value == "on" || value == "off");
            }
            return false;
        }

        string Store(string key, string value)
        {
            config[key] = value;
            if (key == "wifi" && value == "off" && ssid != "")
            {
                wan.Ip = "0.0.0.0";
                Later(1, "!WAN disconnected");
            }
            return "*AOK";
        }

        string SourceSlot(string[] f)
        {
            var allowed = Product == "210" ? new[] { "NW", "BT", "SL", "OT", "LV" } : new[] { "BT", "OT", "LV" };
            if (f.Length != 5 || !int.TryParse(f[0], out int slot) || slot < 0 || slot > 11 || !allowed.Contains(f[1])
                || !Regex.IsMatch(f[3], "^(NC|[1-8]C)$") || !Regex.IsMatch(f[4], "^[1-8]A$"))
                return null;
            inputs[slot] = f[1];
            legends[slot] = f[2];
            commsTypes[slot] = f[3];
            addresses[slot] = f[4];
            return "*AOK";
        }

        string Phones(string tag, string address)
        {
            var phone = phones.Find(p => p.Address == address);
            if (tag == "#BPF")
            {
                if (address == null) phones.Clear();
                else if (phone == null) return null;
                else phones.Remove(phone);
                return "*AOK";
            }
            if (tag == "#BPD")
            {
                if (phone == null || !phone.Connected) return null;
                phone.Connected = false;
                Later(1, "!BDD " + Q(address));
                return "*AOK";
            }
            // #BPC: one phone plays at a time; a phone that is not paired cannot connect.
            if (phone == null || phones.Any(p => p.Connected && p != phone))
            {
                Later(1, "!BDC \"\" 0");
                return "*AOK";
            }
            phone.Connected = true;
            Later(5, $"!BDC {Q(address)} 1");
            return "*AOK";
        }

        string Addressing(Net net, string notice, string[] f)
        {
            if (Product != "210" || f.Length != 6 || (f[0] != "0" && f[0] != "1")) return null;
            net.Mode = f[0] == "0" ? 0 : 1;
            if (net.Mode == 1)
            {
                net.Ip = f[1]; net.Mask = f[2]; net.Gateway = f[3]; net.Dns1 = f[4]; net.Dns2 = f[5];
            }
            else if (net == lan || ssid != "")
            {
                // DHCP: the router's lease
                net.Ip = net == lan ? "192.168.1.20" : "192.168.1.30";
                net.Mask = "255.255.255.0"; net.Gateway = net.Dns1 = "192.168.1.1"; net.Dns2 = "8.8.8.8";
            }
            if (net == lan || ssid != "")
                Later(1, notice + " disconnected", notice + " connected");
            return "*AOK";
        }

        void Join(string name)
        {
            ssid = name;
            if (wan.Mode == 0)
                wan.Ip = "192.168.1.30";
        }

        string WiFi(string tag, string[] f)
        {
            if (Product != "210" || config["wifi"] != "on") return null;
            switch (tag)
            {
                case "#APC":
                    if (f.Length != 3) return null;
                    var ap = accessPoints.FirstOrDefault(a => a.Ssid == f[0]);
                    bool joins = ap.Ssid != null && ap.Security == f[1] && (ap.Security == "OPEN" || ap.Passphrase == f[2]);
                    if (joins)
                        Join(ap.Ssid);
                    Later(3, joins ? "!WAN connected" : "!WAN disconnected");
                    return "*AOK";
                case "#APF":
                    ssid = "";
                    wan.Ip = "0.0.0.0";
                    Later(1, "!WAN disconnected");
                    return "*AOK";
                case "#WPS":
                    Later(1, "!WPS start");
                    Task.Delay(WpsDuration).ContinueWith(_ =>
                    {
                        lock (config)
                            Join(accessPoints[0].Ssid);
                        Later(0, "!WPS end", "!WAN connected", "!BOT", "!RDY");
                    });
                    return "*AOK";
                default:
                    // #P2P: the streamer offers its own access point.
                    ssid = Name;
                    wan.Ip = "192.168.4.1";
                    return "*AOK";
            }
        }

        string Update(string which)
        {
            var parts = which == "0" ? new[] { "main" } : which == "1" ? new[] { "net" } : new[] { "main", "net" };
            parts = parts.Where(p => (p == "main" ? updateMain : updateNet) != "latest" && (p == "main" ? updateMain : updateNet) != "error").ToArray();
            if (parts.Length == 0) return null;
            var notices = new List<string>();
            foreach (var part in parts)
            {
                string target = part == "main" ? updateMain : updateNet;
                notices.Add($"!FUS {part} {target}");
                notices.AddRange(new[] { 25, 50, 75, 100 }.Select(pct => $"!FUP {part} {pct}"));
                notices.Add($"!FUE {part} ok");
                if (part == "main") { version = target; updateMain = "latest"; }
                else { versionNet = target; updateNet = "latest"; }
            }
            // After the update the streamer restarts.
            notices.Add("!BYE");
            Later(1, notices.ToArray());
            return "*AOK";
        }
    }
}
