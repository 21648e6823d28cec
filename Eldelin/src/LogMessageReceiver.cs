/*
 * Listens for log messages sent as UTF-8 XML datagrams to a multicast group and raises
 * LogMessageReceived for each one that parses. The constructor binds a MulticastSocketHelper, and
 * Start moves Init to Running and starts one asynchronous receive per socket. Each completed
 * receive parses its datagram and then starts the next receive while the state stays Running. Stop
 * returns the state to Init, which ends each chain at its next completion, so Start can run again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace Eldelin
{
    /// <summary>
    /// Holds one parsed log datagram; every field is set once in the constructor.
    /// </summary>
    public sealed class LogMessage
    {
        public readonly string Serial;
        public readonly string Assembly;
        public readonly int Version;
        public readonly int SystemVersion;
        public readonly string Source;
        public readonly uint SequenceNumber;
        public readonly string Text;
        public readonly LogLevel Level;
        public LogMessage(LogLevel level, string serial, string asm, int vers, int sysvers, string source, uint seqnum, string text) {
            Level = level;
            Serial = serial;
            Assembly = asm;
            Version = vers;
            Source = source;
            SystemVersion = sysvers;
            SequenceNumber = seqnum;
            Text = text;
        }
    }

    public sealed class LogMessageReceiver : IDisposable
    {
        /// <summary>
        /// Only in Running are receives re-armed and datagrams parsed.
        /// </summary>
        private enum _State
        {
            Init,
            Running,
            Disposed,
        };

        private object _lock = new object();
        private _State _state;
        private MulticastSocketHelper _sock;
        public event LogMessageReceivedDelegate LogMessageReceived;

        public LogMessageReceiver()
        {
            _sock = new MulticastSocketHelper(new IPEndPoint(IPAddress.Parse("239.255.255.248"), EldelinPorts.Logger));
            _sock.Bind();
        }

        public void Start() {
            lock (_lock)
            {
                if (_state != _State.Init)
                {
                    throw new InvalidOperationException();
                }
                _state = _State.Running;
            }
            // Each socket gets its own buffer, because its loop reuses that buffer for every
            // receive.
            foreach (Socket sock in _sock.Sockets)
            {
                _ReadLoop(sock, new byte[32768]);
            }
        }

        private void _ReadLoop(Socket sock, byte[] readbuf)
        {
            EndPoint remoteep;

            lock (_lock)
            {
                if (_state != _State.Running)
                {
                    return;
                }
                // Receives the sender's address, which handlers get as the source IP.
                remoteep = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    sock.BeginReceiveFrom(readbuf, 0, readbuf.Length, SocketFlags.None, ref remoteep, delegate(IAsyncResult ar)
                    {
                        // Any exception here ends this socket's loop because _ReadLoop is not
                        // reached; closed-socket errors end it silently, and others are written to
                        // stderr.
                        try
                        {
                            var size = sock.EndReceiveFrom(ar, ref remoteep);
                            lock (_lock)
                            {
                                if (_state == _State.Running) {
                                    _ParseLog(readbuf, size, ((IPEndPoint)remoteep).Address);
                                }
                            }
                            // The next receive is started only after parsing, so it cannot
                            // overwrite readbuf while it is still being read.
                            _ReadLoop(sock, readbuf);
                        }
                        catch (System.IO.IOException) { }
                        catch (SocketException) { }
                        catch (ObjectDisposedException) { }
                        catch (Exception e) {
                            Console.Error.WriteLine("Error(1): {0}", e);
                        }
                    }, null);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Error(2): {0}", e);
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_state != _State.Running)
                {
                    throw new InvalidOperationException();
                }
                // Going back to Init lets Start run again; a pending receive still completes, but
                // it skips parsing and does not re-arm.
                _state = _State.Init;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_state == _State.Disposed)
                {
                    return;
                }
                if (_state == _State.Running) {
                    // Stop takes _lock again on the same thread, which the reentrant lock allows.
                    Stop();
                }
                _state = _State.Disposed;
            }
        }

        ~LogMessageReceiver()
        {
            try
            {
                Dispose();
            }
            catch { }
        }

        private void _ParseLog(byte[] bytes, int bsz, IPAddress sourceip) {
            try {
                var str = System.Text.Encoding.UTF8.GetString(bytes, 0, bsz);
                var doc = new XmlDocument();
                // A null resolver keeps the parser from fetching external DTDs or entities.
                doc.XmlResolver = null;
                doc.LoadXml(str);
                var root = doc.FirstChild;
                // Only a first node named cmd with type="log" is accepted; anything else is
                // dropped without an event.
                if (root.Name != "cmd")
                {
                    return;
                }
                if (root.Attributes["type"].Value != "log")
                {
                    return;
                }
                // level, seq, serial and source are required: a missing one throws
                // NullReferenceException and a non-number throws FormatException, and the catch
                // below drops the message.
                var level = (LogLevel)Convert.ToInt32(root.Attributes["level"].Value);
                var seq = Convert.ToUInt32(root.Attributes["seq"].Value);
                var serial = root.Attributes["serial"].Value;
                // assembly, version and sysversion are optional and default to an empty string.
                var asm = root.Attributes["assembly"] != null ? root.Attributes["assembly"].Value : "";
                var version = root.Attributes["version"] != null ? root.Attributes["version"].Value : "";
                var sysversion = root.Attributes["sysversion"] != null ? root.Attributes["sysversion"].Value : "";
                var source = root.Attributes["source"].Value;
                var text = root.InnerText;
                // Handlers run on the receive callback while _lock is held, so Stop and Dispose
                // wait for them; an exception from a handler is swallowed below.
                if (LogMessageReceived != null)
                {
                    LogMessageReceived(new LogMessage(level, serial, asm, _ParseVersion(version), _ParseVersion(sysversion), source, seq, text), sourceip);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns -1 for null, the trimmed integer if it parses, and 0 otherwise: " 12 " gives 12,
        /// while "" or "1.2" give 0.
        /// </summary>
        private int _ParseVersion(string s)
        {
            if (s == null) {
                return -1;
            }
            s = s.Trim();
            int outv;
            if (Int32.TryParse(s, out outv))
            {
                return outv;
            }
            return 0;
        }
    }
}
