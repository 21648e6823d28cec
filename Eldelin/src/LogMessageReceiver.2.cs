using System;
using System.Xml;
using System.Net;
using System.Net.Sockets;

namespace Eldelin
{
	/// <summary>
	/// Receives log datagrams on a fixed multicast group on every local interface and raises
	/// LogMessageReceived for each one that parses. States only go from Init to Running and back,
	/// or to Disposed.
	/// </summary>
	public sealed class LogMessageReceiver : IDisposable
	{
		public event LogMessageReceivedDelegate LogMessageReceived;

		public LogMessageReceiver()
		{
			_sock = new MulticastSocketHelper(new IPEndPoint(IPAddress.Parse("239.255.255.248"), EldelinPorts.Logger));
			_sock.Bind();
		}

		public void Start()
		{
			lock (_lock)
			{
				if (_state != _State.Init)
					throw new InvalidOperationException();

				_state = _State.Running;
			}
			
			foreach (var sock in _sock.Sockets)
			{
				// Each socket gets its own buffer, because its receives run independently and a
				// shared buffer would be overwritten by another socket's datagram while it is
				// being parsed.
				_ReadLoop(sock, new byte[32768]);
			}
		}

		void _ReadLoop(Socket sock, byte[] readbuf)
		{
			lock (_lock)
			{
				// This check is the only thing that ends the read loop. After Stop or Dispose, the
				// next turn returns without posting another receive.
				if (_state != _State.Running)
					return;

				EndPoint remoteep = new IPEndPoint(IPAddress.Any, 0);
				try
				{
					
					sock.BeginReceiveFrom(readbuf, 0, readbuf.Length, SocketFlags.None, ref remoteep, delegate(IAsyncResult ar)
						{
							// Try-catch inside the callback, so that EndReceiveFrom can throw and we can break out of the ReadLoop.
							// (Since this can happen asynchronously (i.e. success in readloop kernel call, but failure in callback).
							try
							{
								var bsz = sock.EndReceiveFrom(ar, ref remoteep);
								lock (_lock)
								{
									if (_state == _State.Running)
									{
										// Note: since remoteep is an endpoint, we have to go through all this to get the IPAddress.
										// (On Linux endpoint may be a socket address structure, not IpEndpoint).
										_ParseLog(readbuf, bsz, ((IPEndPoint)remoteep).Address);
									}
								}

								// State at this point could be something other than Running, but the check above at the
								// start of this loop will keep it from going around again.
								_ReadLoop(sock, readbuf);
							}
							catch (System.IO.IOException)
							{
							}
							catch (System.Net.Sockets.SocketException)
							{
							}
							catch (System.ObjectDisposedException)
							{
							}
							catch (Exception ex)
							{
								Console.Error.WriteLine("Error(1): {0}", ex);
							}
						}, null);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("Error(2): {0}", ex);
				}
			}
		}

		public void Stop()
		{
			lock (_lock)
			{
				if (_state != _State.Running)
					throw new InvalidOperationException();

				_state = _State.Init;
			}
		}

		public void Dispose()
		{
			lock (_lock)
			{
				if (_state == _State.Disposed)
					return;

				// Stop would throw if the state were Init, so it is called only from Running. The
				// lock is re-entrant, so calling it while holding _lock is allowed.
				if (_state == _State.Running)
					Stop();

				_state = _State.Disposed;
			}
		}

		/// <summary>
		/// Any malformed datagram is dropped silently. That covers bad UTF-8 or XML, a missing
		/// required attribute (type, level, seq, serial, source), or a non-numeric number.
		/// </summary>
		void _ParseLog(byte[] bytes, int bsz, IPAddress sourceip)
		{
			try
			{
				var s = System.Text.Encoding.UTF8.GetString(bytes, 0, bsz);

				var xdoc = new XmlDocument();
				xdoc.XmlResolver = null;
				xdoc.LoadXml(s);
				var root = xdoc.FirstChild;
				if (root.Name != "cmd")
					return;

				var type = root.Attributes["type"].Value;
				if (type != "log")
					return;

				var level = (LogLevel)Convert.ToInt32(root.Attributes["level"].Value);
				var seq = Convert.ToUInt32(root.Attributes["seq"].Value);
				var serial = root.Attributes["serial"].Value;
				// assembly, version and sysversion are optional. When absent they become "", which
				// _ParseVersion turns into 0.
				var assembly = null != root.Attributes["assembly"] ? root.Attributes["assembly"].Value : "";
				var version = null != root.Attributes["version"] ? root.Attributes["version"].Value : "";
				var sysversion = null != root.Attributes["sysversion"] ? root.Attributes["sysversion"].Value : "";
				var category = root.Attributes["source"].Value;
				var msg = root.InnerText;

				if (LogMessageReceived != null)
					LogMessageReceived(new LogMessage(level, serial, assembly, _ParseVersion(version), _ParseVersion(sysversion), category, seq, msg), sourceip);
			}
			catch { }
		}

		/// <summary>
		/// Returns -1 for null, 0 for text that is not an integer, and otherwise the value. For
		/// example, " 12 " gives 12 and "1.2" gives 0.
		/// </summary>
		int _ParseVersion(string s)
		{
			if (s == null) return -1;
			s = s.Trim();
			int n;
			if (int.TryParse(s, out n))
				return n;
			return 0;
		}

		~LogMessageReceiver()
		{
			try
			{
				Dispose();
			}
			catch { }
		}
		
		enum _State
		{
			Init,
			Running,
			Disposed
		};
		_State _state;

		object _lock = new object();
		MulticastSocketHelper _sock;
	}

}
