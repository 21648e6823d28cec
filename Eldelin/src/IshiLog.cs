/*
 * Sends log messages as small XML documents over UDP multicast, through one socket per local IPv4
 * address. The constructor builds the map from address to connection and subscribes to network
 * address changes. On each change the map is refreshed and every socket is shut down and cleared,
 * so the next Write reopens it. Write builds a "cmd" element, calls Connect to open any missing
 * sockets, then sends the same bytes on each one. Any failure inside Write is printed to the
 * console rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml;
using System.IO;
using System.Reflection;

namespace Eldelin
{
    public class IshiLog
    {
        string _source;
        /// <summary>
        /// Per-instance message counter; as a uint in an unchecked context it wraps to zero after
        /// its maximum.
        /// </summary>
        uint _seq;

        class Conn
        {
            public Socket socket { get; set; }
            public IPAddress bindaddress { get; set; }
        }

        /// <summary>
        /// Keyed by local IPv4 address; a null socket means the entry has not been opened yet or
        /// was reset.
        /// </summary>
        Dictionary<IPAddress, Conn> _conns = new Dictionary<IPAddress, Conn>();

        private void ev_AddressChangedCallback(object sender, EventArgs ea)
        {
            // Refreshing first drops vanished addresses and adds new ones with null sockets; the
            // loop then clears the rest so Connect rebuilds all of them.
            FixConn();

            foreach (var conn in _conns.Values)
            {
                try
                {
                    if (conn.socket != null)
                        SocketManager.Instance.Shutdown(conn.socket);
                }
                catch { }
                conn.socket = null;
            }
        }

        public IshiLog(string source)
        {
            _source = X.fix(source);
            NetworkChange.NetworkAddressChanged += ev_AddressChangedCallback;
            FixConn();
        }

        void Connect()
        {
            foreach (var conn in _conns.Values)
            {
                if (conn.socket == null)
                {
                    try
                    {
                        conn.socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        // A time-to-live of 2 keeps the multicast packets within two router hops.
                        conn.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                        if (conn.bindaddress != IPAddress.Any)
                            conn.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, BitConverter.ToInt32(conn.bindaddress.GetAddressBytes(), 0));
                        conn.socket.Connect(new IPEndPoint(IPAddress.Parse("239.255.255.248"), EldelinPorts.Logger));
                    }
                    catch
                    {
                        try { conn.socket.Close(); }
                        catch { }
                        conn.socket = null;
                        Console.WriteLine("IshiLog: failed to bind/connect multicast to {0}", conn.bindaddress);
                        // The rethrow reaches Write's catch, so nothing is sent; sockets opened
                        // earlier in this loop stay open for the next call.
                        throw;
                    }
                }
            }
        }

        void FixConn()
        {
            var ips = new List<IPAddress>();
            foreach (String s in IPAddresses.GetAll())
                ips.Add(IPAddress.Parse(s));

            foreach (var ip in ips)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !_conns.ContainsKey(ip))
                    _conns[ip] = new Conn() { bindaddress = ip };
            }
            // The keys are copied because removing entries while enumerating the dictionary itself
            // would throw.
            foreach (var ip in new List<IPAddress>(_conns.Keys))
            {
                if (!ips.Contains(ip))
                {
                    try { _conns[ip].socket.Close(); }
                    catch { }
                    try { _conns[ip].socket = null; }
                    catch { }
                    _conns.Remove(ip);
                }
            }
        }

        public void Write(IshiLogLevel level, string s)
        {
            try
            {
                // For example, a 1500-character message keeps its first 1000 characters plus the
                // marker; text containing "Exception:" is never cut.
                if (s.Length > 1000 && !s.Contains("Exception:"))
                    s = s.Substring(0, 1000) + "[...message truncated...]";

                StringWriter sw = new StringWriter();
                XmlTextWriter w = new XmlTextWriter(sw);

                w.WriteStartElement("cmd");
                w.WriteAttributeString("type", "log");
                w.WriteAttributeString("serial", "" + Debug.SerialNumber);
                w.WriteAttributeString("version", "" + Debug.Version);
                w.WriteAttributeString("sysversion", "" + Debug.SystemVersion);

                String asm = "";
                try
                {
                    // When there is no entry assembly, the calling assembly's name is used
                    // instead.
                    if (Assembly.GetEntryAssembly() == null)
                        asm = Assembly.GetCallingAssembly().FullName;
                    else
                        asm = Assembly.GetEntryAssembly().FullName;
                }
                catch
                {
                    asm = "unknown";
                }


                w.WriteAttributeString("assembly", asm);
                // The counter advances even if the send later fails, so receivers can see gaps.
                w.WriteAttributeString("seq", "" + _seq++);
                w.WriteAttributeString("level", "" + (int)level);
                w.WriteAttributeString("source", _source);
                w.WriteString(s);
                w.WriteEndElement();

                byte[] b = System.Text.Encoding.UTF8.GetBytes(sw.ToString());
                // Sockets are opened lazily here, after address changes or earlier failures have
                // left them null.
                Connect();
                foreach (var conn in _conns.Values)
                    conn.socket.Send(b, 0, b.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
                // Falls back to the console so that a failed log call never throws to the caller.
                Console.WriteLine(ex.ToString());
                Console.WriteLine("" + level.ToString() + " " + s);
            }
        }
    }
}
