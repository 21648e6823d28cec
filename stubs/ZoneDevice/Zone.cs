// STAND-IN, not the product: a plain stand-in for a network audio zone, so the app's network jobs can
// run on this machine. It serves the control protocol the app speaks (TCP, port 9014 by default) on
// its own loopback address, keeps the zone's state and computes every reply from that state and the
// commands it gets; Ipnp.cs announces it and answers configuration requests. Written from what the
// app sends and parses; see README "Stand-ins under stubs/".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZoneDevice
{
    /// <summary>
    /// What the zone is and where it listens.
    /// </summary>
    public class ZoneSettings
    {
        public string Address = "127.0.0.2";
        public int Port = 9014;             // 0 picks a free port (see Zone.Port)
        public string Model = "251";        // 218, 251, 271, Ellipse or ID41
        public string Type = "Solo";        // IPNP device/configuration type name
        public string Name = "Zone";
        public string HostProduct = "";     // ID41 only
        public string Version = "1.2";
        public string Serial;               // 12 characters; made from the address when not given
        public int UpdateVersion = 1;
        public int IpnpPort = 9001;         // IPNP (UDP) port at Address; 0 picks a free one
        public string AnnounceTo = "127.0.0.1:9001"; // where the app's IPNP listens; null: no IPNP
        public int AnnounceSeconds = 3;
        public int RebootSeconds = 5;
    }

    /// <summary>
    /// One adjustable menu; Value is the text the unit shows for the raw setting.
    /// </summary>
    public class Menu
    {
        public string Key;
        public int Min, Max, Default, Raw, Stored;
        public Func<int, string> Text;

        public Menu(string key, int min, int max, int def, Func<int, string> text)
        {
            Key = key; Min = min; Max = max; Default = Raw = Stored = def; Text = text;
        }
    }

    public partial class Zone
    {
        public static readonly string[] Codes = { "CD", "RD", "AX", "TV", "TA", "SA", "DC", "CB", "DV", "V1", "V2", "GA" };
        static readonly string[] Rates = { "44100", "48000", "88200", "96000", "176400", "192000" };
        static readonly string[] TransportKeys = { "PR", "PL", "PS", "NE" };
        static readonly string[] TransportText = { "Previous", "Play", "Pause", "Next" };

        public readonly ZoneSettings Settings;
        public readonly object Lock = new object();

        // State
        public bool Standby;
        public int Source;
        public readonly string[] Legends = { "CD", "Radio", "SLS", "TV", "Tape", "Sat", "Disc", "Cable", "DVD", "PVR", "USB", "Game" };
        public readonly bool[] Enabled = Enumerable.Repeat(true, 12).ToArray();
        public int Volume = 30;
        public bool Mute;
        public bool RawMenus;
        public int Display = 3;
        public string Transport = "Pause";
        public readonly List<Menu> Menus;

        TcpListener listener;
        readonly List<Client> clients = new List<Client>();

        public Zone(ZoneSettings settings)
        {
            Settings = settings;
            if (Settings.Serial == null)
                Settings.Serial = string.Concat(IPAddress.Parse(Settings.Address).GetAddressBytes().Select(b => b.ToString("X2"))).PadLeft(12, '0');
            Func<int, string> db = r => (r > 12 ? "+" : "") + (r - 12) + "dB";
            Menus = new List<Menu>
            {
                new Menu("Treble", 0, 24, 12, db),
                new Menu("Bass", 0, 24, 12, db),
                new Menu("Balance", 0, 30, 15, r => r < 15 ? "L" + (15 - r) : r > 15 ? "R" + (r - 15) : "Centre"),
                new Menu("Loudness", 0, 1, 0, r => r == 0 ? "Off" : "On"),
                new Menu("Sub Mode", 0, 2, 0, r => new[] { "Off", "Sub", "Bi-Amp" }[r]),
                new Menu("Sub Gain", 0, 24, 12, db),
                new Menu("Lipsync", 0, 25, 0, r => r * 10 + "ms"),
            };
            InitConfig();
        }

        /// <summary>The port actually listened on (differs from Settings.Port when that is 0).</summary>
        public int Port { get; private set; }

        public void Start()
        {
            Port = Settings.Port;
            StartTcp();
            StartIpnp();
        }

        public void Stop()
        {
            StopIpnp();
            StopTcp();
        }

        void StartTcp()
        {
            listener = new TcpListener(IPAddress.Parse(Settings.Address), Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine($"{Settings.Address}: zone \"{Settings.Name}\" (model {Settings.Model}) on TCP {Port}");
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>Tells every client the unit is going away, then closes everything.</summary>
        void StopTcp()
        {
            listener.Stop();
            lock (Lock)
            {
                Push("!ARV");
                foreach (var c in clients.ToArray())
                    c.Close();
                clients.Clear();
            }
        }

        /// <summary>Renames the zone, as from its own front panel.</summary>
        public void SetZoneName(string name)
        {
            lock (Lock)
            {
                Settings.Name = name;
                Push($"!ZNC ZoneName:\"{name}\"");
            }
        }

        /// <summary>Changes a source slot's legend and whether it is enabled.</summary>
        public void SetLegend(int slot, string legend, bool enabled)
        {
            lock (Lock)
            {
                Legends[slot] = legend;
                Enabled[slot] = enabled;
                Push("!SLC");
            }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch { return; }
                var c = new Client(this, tcp);
                lock (Lock)
                {
                    clients.Add(c);
                    c.Send(PidLine("!PID"));
                }
                new Thread(c.ReadLoop) { IsBackground = true }.Start();
            }
        }

        void Push(string line)
        {
            foreach (var c in clients.ToArray())
                c.Send(line);
        }

        void Removed(Client c)
        {
            lock (Lock)
                clients.Remove(c);
        }

        // Lines

        string PidLine(string head) =>
            $"{head} ZoneName:\"{Settings.Name}\" Product:\"{Settings.Model}\" HostProduct:\"{Settings.HostProduct}\" VersionNumber:\"{Settings.Version}\" SerialNumber:\"{Settings.Serial}\"";

        string MuteText => Mute ? "Mute" : "Unmute";

        string SourceFields =>
            $"Source:\"{Codes[Source]}\" Legend:\"{Legends[Source]}\" Input:\"Input {Source + 1}\" Mute:\"{MuteText}\" Volume:\"{Volume}\"";

        string AudioFields =>
            $"Format:\"PCM\" SampleRate:\"{Rates[Source % Rates.Length]}Hz\" Error:\"{(Standby ? "No Lock" : "")}\"";

        string VmuLine => $"!VMU Mute:\"{MuteText}\" Volume:\"{Volume}\"";

        bool Shown(Menu m) => m.Key != "Sub Gain" || Menus.First(x => x.Key == "Sub Mode").Raw != 0;

        string MenuFields(Menu m) =>
            $"Menu:\"{m.Key}\" Value:\"{m.Text(m.Raw)}\"" + (RawMenus ? $" Raw:\"{m.Raw}\"" : "");

        // Requests

        /// <summary>
        /// Answers one line from a client: the answer goes to that client, what changed is pushed to
        /// all clients after it.
        /// </summary>
        void Handle(Client c, string line)
        {
            var cmd = line.Length < 4 ? line.ToUpper() : line.Substring(0, 4).ToUpper();
            var arg = line.Length > 4 ? line.Substring(4).Trim() : "";
            var pushes = new List<string>();
            string answer;
            lock (Lock)
            {
                switch (cmd)
                {
                    case "?PID": answer = PidLine("*PID"); break;
                    case "?PGS": answer = $"*PGS Standby:\"{(Standby ? "Standby" : "On")}\" " + SourceFields; break;
                    case "?AGS": answer = "*AGS " + AudioFields; break;
                    case "?GSL":
                        answer = "*GSL" + string.Concat(Enumerable.Range(0, 12).Select(i =>
                            $" Source:\"{i}\" Legend:\"{Legends[i]}\" Enabled:\"{(Enabled[i] ? "Yes" : "No")}\""));
                        break;
                    case "?MGB":
                        answer = "*MGB" + string.Concat(Menus.Select(m => $" <{MenuFields(m)} Show:\"{(Shown(m) ? "Yes" : "No")}\"/>:"));
                        break;
                    case "#PNG": answer = "*PNG"; break;
                    case "#MRR":
                        answer = arg.ToLower() == "on" || arg.ToLower() == "off" ? "*ACK" : "*ERR";
                        if (answer == "*ACK")
                            RawMenus = arg.ToLower() == "on";
                        break;
                    case "#MSR": answer = Msr(arg.ToUpper(), pushes); break;
                    case "#SVN":
                        if (!int.TryParse(arg, out var v)) answer = "*ERR";
                        else if (Standby) answer = "*NAK";
                        else
                        {
                            Volume = Math.Clamp(v, 0, 99);
                            pushes.Add(VmuLine);
                            answer = "*ACK";
                        }
                        break;
                    case "#MVM":
                    case "#MVP":
                    case "#MSV": answer = MenuChange(cmd, arg, pushes); break;
                    case "#MST":
                        Menus.ForEach(m => m.Stored = m.Raw);
                        pushes.Add("!TMP Display:\"Menus stored\" Period:\"3\"");
                        answer = "*ACK";
                        break;
                    case "#MCL":
                        Menus.ForEach(m => m.Raw = m.Stored = m.Default);
                        pushes.Add("!TMP Display:\"Menus cleared\" Period:\"3\"");
                        pushes.Add("!MRE");
                        answer = "*ACK";
                        break;
                    default:
                        // Answers from the app (*PNG, #PNG to a device ping) need no answer.
                        answer = cmd.StartsWith("#") || cmd.StartsWith("?") ? "*ERR" : null;
                        break;
                }
                if (answer != null)
                    c.Send(answer);
                pushes.ForEach(Push);
            }
        }

        string Msr(string key, List<string> pushes)
        {
            int slot = Array.IndexOf(Codes, key);
            int t = Array.IndexOf(TransportKeys, key);
            if (slot >= 0)
            {
                if (!Enabled[slot])
                    return "*NAK";
                Source = slot;
                Standby = false;
                pushes.Add("!SRC " + SourceFields);
                pushes.Add("!ASC " + AudioFields);
                return "*ACK";
            }
            if (key == "SB")
            {
                Standby = !Standby;
                if (Standby)
                {
                    Mute = false;
                    pushes.Add("!OFF");
                }
                else
                {
                    pushes.Add("!SRC " + SourceFields);
                    pushes.Add("!ASC " + AudioFields);
                }
                return "*ACK";
            }
            if (key == "DI")
            {
                Display = (Display + 1) % 4;
                pushes.Add($"!TMP Display:\"Display {Display}\" Period:\"2\"");
                return "*ACK";
            }
            if (key != "MU" && key != "VP" && key != "VM" && t < 0)
                return "*ERR";
            if (Standby)
                return "*NAK";
            if (t >= 0)
            {
                Transport = TransportText[t];
                pushes.Add($"!TMP Display:\"{Transport}\" Period:\"2\"");
                return "*ACK";
            }
            if (key == "MU")
                Mute = !Mute;
            else
                Volume = Math.Clamp(Volume + (key == "VP" ? 1 : -1), 0, 99);
            pushes.Add(VmuLine);
            return "*ACK";
        }

        /// <summary>#MVM "key", #MVP "key" and #MSV "key" raw.</summary>
        string MenuChange(string cmd, string arg, List<string> pushes)
        {
            var m = Regex.Match(arg, "^\"([^\"]*)\"\\s*(.*)$");
            var menu = m.Success ? Menus.FirstOrDefault(x => x.Key == m.Groups[1].Value) : null;
            if (menu == null)
                return "*ERR";
            int raw;
            if (cmd == "#MSV")
            {
                if (!int.TryParse(m.Groups[2].Value, out raw))
                    return "*ERR";
            }
            else
                raw = menu.Raw + (cmd == "#MVP" ? 1 : -1);
            var before = Menus.Select(Shown).ToList();
            menu.Raw = Math.Clamp(raw, menu.Min, menu.Max);
            pushes.Add("!MVC " + MenuFields(menu));
            if (!before.SequenceEqual(Menus.Select(Shown)))
                pushes.Add("!MRE");
            return "*ACK";
        }

        /// <summary>One connected app.</summary>
        class Client
        {
            readonly Zone zone;
            readonly TcpClient tcp;
            readonly NetworkStream stream;
            readonly string name;

            public Client(Zone zone, TcpClient tcp)
            {
                this.zone = zone;
                this.tcp = tcp;
                stream = tcp.GetStream();
                name = tcp.Client.RemoteEndPoint.ToString();
            }

            public void Send(string line)
            {
                Console.WriteLine($"{zone.Settings.Address} -> {name}: {line}");
                var bytes = Encoding.ASCII.GetBytes(line + "\n");
                try { lock (this) stream.Write(bytes, 0, bytes.Length); }
                catch (Exception) { }
            }

            public void Close() => tcp.Close();

            /// <summary>The app ends each line with CR; LF is taken as well.</summary>
            public void ReadLoop()
            {
                var buffer = new byte[1024];
                var pending = new StringBuilder();
                try
                {
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        foreach (char ch in Encoding.ASCII.GetString(buffer, 0, n))
                        {
                            if (ch != '\r' && ch != '\n')
                            {
                                pending.Append(ch);
                                continue;
                            }
                            if (pending.Length == 0)
                                continue;
                            var line = pending.ToString();
                            pending.Clear();
                            Console.WriteLine($"{zone.Settings.Address} <- {name}: {line}");
                            zone.Handle(this, line);
                        }
                    }
                }
                catch (Exception) { }
                Console.WriteLine($"{zone.Settings.Address}: {name} closed");
                tcp.Close();
                zone.Removed(this);
            }
        }
    }
}
