using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/*
 * Wraps sockets up and tries to maintain a multicast membership per interface address.
 */

namespace Eldelin
{
    /// <summary>
    /// Keeps one IPv4 UDP socket per local interface address, each joined to the same multicast
    /// group on that interface.
    /// </summary>
    public class MulticastSocketHelper : IDisposable
    {
        private bool _isdisposed = false;
        private IPAddress _addr;
        private int _port;
        private object _lock = new object();
        private NetworkAddressChangedEventHandler _onAddressChanged;
        private Dictionary<IPAddress, InConn> _in_conns = new Dictionary<IPAddress, InConn>();

        private class InConn
        {
            public Socket socket { get; set; }
            public IPAddress ipaddress { get; set; }
        }

        public MulticastSocketHelper(IPEndPoint ep)
        {
            _addr = ep.Address;
            _port = ep.Port;

            // Interface addresses can change at runtime, so each change re-runs Bind to add and
            // drop sockets.
            _onAddressChanged = delegate(object s, EventArgs e)
            {
                try { Bind(); }
                catch { }
            };
            NetworkChange.NetworkAddressChanged += _onAddressChanged;
        }

        /// <summary>
        /// Bind this helper to all existing interface ips. Called automatically
        /// upon detected network changes. You can call this as often as you like
        /// </summary>
        public void Bind() {
            lock (_lock) {
                if (_isdisposed) {
                    throw new InvalidOperationException();
                }
                List<IPAddress> addrs = new List<IPAddress>();
                foreach (string ipstr in IPAddresses.GetAll()) {
                    addrs.Add(IPAddress.Parse(ipstr));
                }
                foreach (IPAddress addr in addrs) {
                    if (!_in_conns.ContainsKey(addr))
                    {
                        _in_conns[addr] = new InConn { ipaddress = addr };
                    }
                }
                // The keys are copied to a list because entries are removed from the dictionary
                // while iterating.
                foreach (IPAddress addr in new List<IPAddress>(_in_conns.Keys))
                {
                    if (!addrs.Contains(addr)) {
                        try
                        {
                            _in_conns[addr].socket.Close();
                        }
                        catch { }
                        try
                        {
                            _in_conns[addr].socket = null;
                        }
                        catch { }
                        _in_conns.Remove(addr);
                    }
                }
                foreach (InConn conn in _in_conns.Values) {
                    if (conn.socket == null) {
                        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        var nep = new IPEndPoint(IPAddress.Any, _port);
                        // All sockets bind to Any on the same port, which ReuseAddress permits.
                        // AddMembership with conn.ipaddress picks the interface the group is
                        // joined on. The socket is stored only once it is bound and joined, so a
                        // failed one is tried again by the next Bind.
                        try
                        {
                            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                            socket.Bind(nep);
                            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_addr, conn.ipaddress));
                        }
                        catch
                        {
                            socket.Close();
                            throw;
                        }
                        conn.socket = socket;
                    }
                }
            }
        }

        public IEnumerable<Socket> Sockets
        {
            get
            {
                // Returns a copy so callers can enumerate it safely
                var ret = new List<Socket>();

                lock (_lock) {
                    if (_isdisposed) {
                        throw new InvalidOperationException();
                    }
                    foreach (InConn conn in _in_conns.Values) {
                        if (conn.socket != null) ret.Add(conn.socket);
                    }
                }
                return ret;
            }
        }

        public void Dispose()
        {
            lock (_lock) {
                if (_isdisposed) {
                    return;
                }
                _isdisposed = true;
                NetworkChange.NetworkAddressChanged -= _onAddressChanged;
                foreach (InConn conn in _in_conns.Values) {
                    if (conn.socket != null) conn.socket.Close();
                }
            }
        }
    }
}
