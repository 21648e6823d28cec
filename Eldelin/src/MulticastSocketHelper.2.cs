using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;

namespace Eldelin
{
	// I handle binding to multicast addresses for you, and keeping them up-to-date with interface address changes.
	public class MulticastSocketHelper : IDisposable
	{
		/// <summary>
		/// The handler is never unsubscribed, so an address change after Dispose calls Bind, whose
		/// InvalidOperationException the handler catches.
		/// </summary>
		public MulticastSocketHelper(IPEndPoint ep)
		{
			_addr = ep.Address;
			_port = ep.Port;

			NetworkChange.NetworkAddressChanged += delegate
			{
				try { this.Bind(); }
				catch { }
			};
		}

		// This function does some basic fixup to keep all interfaces
		// with their addresses bound to this multicast address.
		public void Bind()
		{
			lock (_lock)
			{
				if (_isdisposed)
					throw new InvalidOperationException();

				var interface_addresses = new List<IPAddress>();
				// Keeps one socket per local interface address. Each socket joins the group on its
				// own interface, so traffic is received on all of them.
				foreach (var s in IPAddresses.GetAll())
					interface_addresses.Add(IPAddress.Parse(s));

				// Make conns for any new interfaces
				foreach (var addr in interface_addresses)
				{
					if (!_in_conns.ContainsKey(addr))
						_in_conns[addr] = new InConn
							{
								ipaddress = addr
							};
				}

				// Remove conns for any removed interfaces
				foreach (var addr in new List<IPAddress>(_in_conns.Keys))
				{
					if (!interface_addresses.Contains(addr))
					{
						try { _in_conns[addr].socket.Close(); }
						catch { }

						try { _in_conns[addr].socket = null; }
						catch { }

						_in_conns.Remove(addr);
					}
				}

				// Ensure all conns are running
				foreach (var c in _in_conns.Values)
				{
					if (c.socket == null)
					{
						var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

						// Every socket binds the same port on Any, so more than one can bind only
						// if the platform permits that.
						IPEndPoint local = new IPEndPoint(IPAddress.Any, _port);
						
						const int ttl = 1;
						try
						{
							// A TTL of 1 keeps anything sent from these sockets on the local subnet.
							socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, ttl);
							socket.Bind(local);

							socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
								new MulticastOption(_addr, c.ipaddress));
						}
						catch
						{
							socket.Close();
							throw;
						}
						c.socket = socket;
					}
				}
			}
		}

		// This function lets you receive on multiple interfaces by receiving on the socket returned.
		public IEnumerable<Socket> Sockets
		{
			get
			{
				// Returns a snapshot. Sockets created by a later rebind are not included, so a
				// caller holding an older list will not read from new interfaces.
				var ret = new List<Socket>();

				lock (_lock)
				{
					if (_isdisposed)
						throw new InvalidOperationException();

					foreach (var s in _in_conns.Values) if (s.socket != null) ret.Add(s.socket);
				}

				return ret;
			}
		}

		public void Dispose()
		{
			lock (_lock)
			{
				if (_isdisposed)
					return;

				_isdisposed = true;

				foreach (var c in _in_conns.Values)
					if (c.socket != null) c.socket.Close();
			}
		}

		private class InConn
		{
			public Socket socket { get; set; }
			public IPAddress ipaddress { get; set; }
		}

		private bool _isdisposed;
		private object _lock = new object();
		private IPAddress _addr;
		private int _port;
		private Dictionary<IPAddress, InConn> _in_conns = new Dictionary<IPAddress, InConn>();
	}
}
