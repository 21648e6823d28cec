/*
 * Keeps one line-based TCP session with a networked store device and turns its text into disk
 * objects and callbacks. A constructor or Reconnect records the device details and asks
 * SocketManager to connect. On success, ev_connected registers ev_read, which feeds bytes through
 * NetLineParser into ev_line. Outgoing requests go through WriteLine, which numbers each line with
 * a tag and keeps its reply handler in _tags until a matching '*' reply arrives. While connected,
 * a 60 second NOP timer and a 2 second watchdog on _pingtime run. _OnLostStore stops both, closes
 * the socket and calls the lost-store callback.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

namespace Eldelin
{
    /// <summary>
    /// One instance is reused across reconnects: Reconnect overwrites the address, callbacks, model
    /// and version and clears _disks instead of building a new object, so references already held
    /// to this Store remain usable.
    /// </summary>
    public class Store
    {
        // Delegates
        // --- callbacks from Store to Player (Method iii)
        public delegate void FoundStoreHandler(Store s);
        /// <summary>
        /// Raised by _OnLostStore when the socket reads zero bytes or the watchdog finds _pingtime
        /// too old.
        /// </summary>
        public delegate void LostStoreHandler(Store s);
        /// <summary>
        /// Raised from ev_connected when the connection attempt reports failure.
        /// </summary>
        public delegate void FailedToFindStoreHandler(Store s);
        /// <summary>
        /// Raised after a '!1_newdisk' line has been parsed and the new disk added to _disks.
        /// </summary>
        public delegate void FoundDiskHandler(Store s, Disk d);
        /// <summary>
        /// Raised after a '!1_deldisk' line has removed the matching disk from _disks.
        /// </summary>
        public delegate void LostDiskHandler(Store s, Disk d);

        private IPNP.Device _id;
        private IPAddress _ip;
        private String _model;
        private Socket _sock;
        private UInt16 _port;
        /// <summary>
        /// Timer created in ev_connected to call SendNOP; removed and nulled in _OnLostStore.
        /// </summary>
        private SocketManager.TimerHandle _timer;
        private IPNP.Serial _serial;
        /// <summary>
        /// Line splitter created fresh on each successful connection, so a partial line from an
        /// earlier socket is not carried into the new one.
        /// </summary>
        private NetLineParser _nlp;
        /// <summary>
        /// True from the moment a connect is requested until ev_connected runs, whether that
        /// attempt succeeded or failed.
        /// </summary>
        private bool _isconnecting;
        private int _system_version;
        private FoundStoreHandler _fcb;
        private LostStoreHandler _lcb;
        private FailedToFindStoreHandler _ffcb;
        private FoundDiskHandler _fdcb;
        private LostDiskHandler _ldcb;
        /// <summary>
        /// Handle of the most recently scheduled AddPinger check; each check replaces it with the
        /// next one.
        /// </summary>
        private SocketManager.TimerHandle _pingtimer;

        /// <summary>
        /// Disks of this store. The legacy constructors fill it with one OldDisk. The newer ones
        /// start it empty, and ev_line adds or removes StoreDisk entries as the store announces
        /// them.
        /// </summary>
        internal List<Disk> _disks = new List<Disk>();
        /// <summary>
        /// Next request tag. Tags start at 1 and only increase, so each pending request keeps a
        /// distinct key even when replies arrive out of order.
        /// </summary>
        private int _tag = 1;
        /// <summary>
        /// Pending reply handlers keyed by tag. WriteLine adds an entry, and ev_line removes it
        /// once its '*' reply has been handled.
        /// </summary>
        private Dictionary<int, ResponseHandler> _tags = new Dictionary<int, ResponseHandler>();
        private DateTime _pingtime;  /// for keep alive pings sent from en-masse to nodes

        /// <summary>
        /// Legacy form: the store is described by one share and its web port, and these become a
        /// single OldDisk rather than being read from disk messages.
        /// </summary>
        internal Store(
            IPNP.Device id,
            IPAddress ip, UInt16 port, UInt16 webport, String share, string model, int? disks,
            DiskType type,
            IPNP.Serial backupserial,
            IPNP.Serial serial,
            FoundStoreHandler fcb,
            LostStoreHandler lcb,
            FailedToFindStoreHandler ffcb, int staging_system_version, int live_system_version, int system_version)
        {
            Debug.WriteTrace(String.Format("discovered new store at {0}:{1} (web:{2}) {3} : {4}", ip, port, webport, id, share));
            _Reconnect(id, ip, port, webport, share, model, disks, type, backupserial, serial, fcb, lcb, ffcb, staging_system_version, live_system_version, system_version);
        }
        /// <summary>
        /// Lets an existing Store be pointed at a newly discovered address without replacing the
        /// object that callers already hold.
        /// </summary>
        internal void Reconnect(
            IPNP.Device id,
            IPAddress ip, UInt16 port, UInt16 webport, String share, string model, int? disks,
            DiskType type,
            IPNP.Serial backupserial,
            IPNP.Serial serial,
            FoundStoreHandler fcb,
            LostStoreHandler lcb,
            FailedToFindStoreHandler ffcb, int staging_system_version, int live_system_version, int system_version)
        {
            Debug.WriteTrace(String.Format("reconnecting to store at {0}:{1} (web:{2}) {3} : {4}", ip, port, webport, id, share));

            _Reconnect(id, ip, port, webport, share, model, disks, type, backupserial, serial, fcb, lcb, ffcb, staging_system_version, live_system_version, system_version);
        }

        private void _Reconnect(
            IPNP.Device id,
            IPAddress ip, UInt16 port, UInt16 webport, String share, string model, int? disks,
            DiskType type,
            IPNP.Serial backupserial,
            IPNP.Serial serial,
            FoundStoreHandler fcb,
            LostStoreHandler lcb,
            FailedToFindStoreHandler ffcb, int staging_system_version, int live_system_version, int system_version)
        {
            // creation of a stand-alone disk - if we're an old player
            _fcb = fcb;
            _lcb = lcb;
            _ffcb = ffcb;

            _serial = serial;
            _id = id;
            _ip = ip;
            _port = port;
            _model = model;
            _sock = null;
            _system_version = system_version;

            // Disks from a previous connection are discarded and replaced by one OldDisk built
            // from the discovery values; the store is not asked for its disk list.
            _disks.Clear();
            _disks.Add(new OldDisk(this, share, type, backupserial, staging_system_version, live_system_version, webport));

            // With no address the store stays known but idle: no connect is attempted, so neither
            // the found nor the failed callback will run.
            if (ip != null)
            {
                _isconnecting = true;
                // SocketManager calls ev_connected once this connect finishes, passing the socket
                // and whether it succeeded.
                SocketManager.Instance.AddConnecter(new IPEndPoint(ip, port), ev_connected);
            }
            else
            {
                _isconnecting = false;
            }
        }

        // s5
        // Could be combined but will keep seperate for the Safety Dance ;)
        internal Store(
            IPNP.Device id,
            IPAddress ip, UInt16 port, String model, int disks,
            IPNP.Serial serial,
            int system_version,
            FoundStoreHandler fcb,
            LostStoreHandler lcb,
            FailedToFindStoreHandler ffcb,
            FoundDiskHandler fdcb,
            LostDiskHandler ldcb)
        {
            Debug.WriteTrace(String.Format("discovered new store at {0}:{1} {2}", ip, port, id));
            // Newer form: disks are not passed in but arrive later as '!1_newdisk' lines, each
            // reported through fdcb.
            _Reconnect(id, ip, port, model, disks, serial, system_version, fcb, lcb, ffcb, fdcb, ldcb);
        }

        /// <summary>
        /// Same reuse of the existing object as the legacy Reconnect, but for stores that announce
        /// their disks over the connection.
        /// </summary>
        internal void Reconnect(
            IPNP.Device id,
            IPAddress ip, UInt16 port, String model, int advertised_disks,
            IPNP.Serial serial,
            int system_version,
            FoundStoreHandler fcb,
            LostStoreHandler lcb,
            FailedToFindStoreHandler ffcb,
            FoundDiskHandler fdcb,
            LostDiskHandler ldcb)
        {
            Debug.WriteTrace(String.Format("reconnecting to store at {0}:{1} {2}", ip, port, id));
            _Reconnect(id, ip, port, model, advertised_disks, serial, system_version, fcb, lcb, ffcb, fdcb, ldcb);
        }

        private void _Reconnect(
            IPNP.Device id,
            IPAddress ip, UInt16 port, String model, int advertised_disks,
            IPNP.Serial serial,
            int system_version,
            FoundStoreHandler fcb,
            LostStoreHandler lcb,
            FailedToFindStoreHandler ffcb,
            FoundDiskHandler fdcb,
            LostDiskHandler ldcb)
        {
            _fcb = fcb;
            _lcb = lcb;
            _ffcb = ffcb;
            _fdcb = fdcb;
            _ldcb = ldcb;

            _serial = serial;
            _id = id;
            _ip = ip;
            _port = port;
            _model = model;
            _sock = null;
            _system_version = system_version;

            // _disks is rebuilt only from '!1_newdisk' lines received on the new connection.
            _disks.Clear();

            if (ip != null)
            {
                _isconnecting = true;
                SocketManager.Instance.AddConnecter(new IPEndPoint(ip, port), ev_connected);
            }
            else
            {
                _isconnecting = false;
            }
        }

        /// <summary>
        /// Runs once per connect request. _isconnecting is cleared first, so IsConnecting already
        /// reads false inside either callback.
        /// </summary>
        private void ev_connected(Socket sock, bool success)
        {
            _isconnecting = false;
            if (!success)
            {
                Debug.WriteTrace(String.Format("failed to connect to store at {0}:{1}/{2}", _ip, _port, _id));
                if (_ffcb != null)
                    _ffcb(this);
            }
            else
            {
                Debug.WriteTrace(String.Format("connected with new store at {0}:{1}/{2}", _ip, _port, _id));
                // _fcb runs before _sock is assigned, so during that callback IsConnected is false
                // and WriteLine has no socket to write to yet.
                if (_fcb != null)
                    _fcb(this);

                _sock = sock;
                _nlp = new NetLineParser();
                // From here on, every chunk read from this socket goes to ev_read.
                SocketManager.Instance.AddReader(sock, ev_read);

                /// ok start sending keep alive NOPs!!!
                /// once we've got a socket lets start pinging.
                SendNOP();
                // One NOP is sent immediately, and SendNOP is called again whenever this 60000 ms
                // timer fires.
                _timer = SocketManager.Instance.AddTimer(60000, SendNOP);

                // also make use of the sock to start our own ping cycling
                _pingtime = System.DateTime.Now;
                // _pingtime is reset just before the first check, so the watchdog starts with a
                // full 9 seconds of grace.
                AddPinger();
            }
        }

        /// <summary>
        /// Watchdog step: checks how long ago Ping last moved _pingtime, then schedules itself
        /// again in 2000 ms. Example: if Ping was last called at t=0 s, the checks at 2, 4, 6 and 8
        /// s pass, and the check at 10 s sees 10000 ms &gt;= 9000 and calls _OnLostStore. That
        /// return schedules no further timer, so the cycle ends.
        /// </summary>
        private void AddPinger()
        {
            if ((System.DateTime.Now - _pingtime).TotalMilliseconds >= 9000)
            {
                _OnLostStore();
                return;
            }

            _pingtimer = SocketManager.Instance.AddTimer(2000, () => { AddPinger(); });
        }

        /// <summary>
        /// Called from outside to mark the store as alive; it only moves the timestamp that
        /// AddPinger compares against.
        /// </summary>
        public void Ping()
        {
            _pingtime = System.DateTime.Now;
        }

        // send to store, and then we expect something back with the *# prefix
        internal delegate void ResponseHandler(String line);
        /// <summary>
        /// Prefixes the command with the current tag, stores cb under that tag and advances it.
        /// Example: with _tag at 3, WriteLine("restore", cb) sends "3 restore\n" and keeps cb under
        /// 3. A later reply "*3 ok" makes ev_line call cb("ok").
        /// </summary>
        internal void WriteLine(String cmd, ResponseHandler cb)
        {
            cmd = _tag.ToString() + " " + cmd;
            _tags[_tag++] = cb;
            Debug.WriteTrace("--> Wrote to store [" + Serial.ToString() + "]: " + cmd);
            // Encoding.ASCII turns each non-ASCII character into '?', so labels and paths reach
            // the store in 7-bit form only.
            SocketManager.Instance.AddWriter(_sock, System.Text.Encoding.ASCII.GetBytes(cmd + '\n'));
        }

        // from a store, read a line, decode it...
        private void ev_read(Socket sock, byte[] bytes, int r)
        {
            // Chunks from a socket that has since been replaced or dropped are ignored.
            if (_sock != sock)
                return;

            // A read of zero bytes means the peer closed the connection.
            if (r == 0)
            { // its all gone quiet... possibly store has disappeared
                _OnLostStore();
                return;
            }

            // ok. now we need to split into lines the incoming byte array, puke, and then pass it to our decoding cb
            _nlp.Process(bytes, 0, r, ev_line);
        }

        /// <summary>
        /// Removes both timers and the socket before notifying, so no NOP or watchdog check runs
        /// against the closed socket. Handles are nulled, so a second call only logs and calls _lcb
        /// again. Entries still waiting in _tags are left in place.
        /// </summary>
        private void _OnLostStore()
        {
            Debug.WriteInfo(String.Format("Lost connection to Store at {0}:{1}/{2}", _ip, _port, _serial.ToString()));
            if (_timer != null)
                SocketManager.Instance.Remove(_timer);
            _timer = null;
            if (_pingtimer != null)
                SocketManager.Instance.Remove(_pingtimer);
            _pingtimer = null;

            if (_sock != null)
            {
                SocketManager.Instance.Remove(_sock);
                _sock.Close();
                _sock = null;
            }

            if (_lcb != null)
                _lcb(this);
        }

        // they might say
        // !1_ ++
        // *n
        // *l - for lists...
        // ++
        private void ev_line(String line)
        {
            // oline keeps the untouched text for log messages, because line is cut down as it is
            // parsed.
            String oline = line;
            try
            {
                Debug.WriteTrace("<-- Got from store [" + Serial.ToString() + "]: " + oline);
                // Empty lines are skipped. Lines starting with anything other than '!' or '*'
                // match no branch and are dropped silently.
                if (line.Length == 0)
                {
                    return;
                }
                else if (line[0] == '!')
                {
                    // '!' lines are notifications that answer no request. Example: "!1_newdisk 2
                    // 1_label:Music|1_type:primary" drops the 11-character prefix and reads disk
                    // number 2. It then splits the rest on '|' and each pair at its first colon,
                    // so values may themselves contain colons.
                    if (line.StartsWith("!1_newdisk "))
                    {
                        line = line.Substring(11);
                        int i = line.IndexOf(" ");
                        if (i < 0)
                        {
                            Debug.WriteError("invalid 1_newdisk command received, no space: " + oline);
                            return;
                        }
                        int disknumber;
                        if (!int.TryParse(line.Substring(0, i), out disknumber))
                        {
                            Debug.WriteError("invalid 1_newdisk command received, invalid disknumber: " + oline);
                            return;
                        }
                        line = line.Substring(i + 1).Trim();
                        // its largely the same as updatedisk
                        String[] pairs = line.Split(new char[] { '|' });
                        // Properties are applied with init true, so the disk's change events stay
                        // silent while it is built. A pair without a colon returns before the disk
                        // is added to the list.
                        StoreDisk sd = new StoreDisk(this, disknumber);
                        foreach (String pair in pairs)
                        {
                            i = pair.IndexOf(":");
                            if (i < 0)
                            {
                                Debug.WriteError("invalid 1_newdisk command received, no colon: " + oline);
                                return;
                            }

                            sd.SetProperty(true, pair.Substring(0, i), pair.Substring(i + 1));
                        }

                        // The disk joins _disks before the found-disk callback runs, so the
                        // callback already sees it in the list.
                        _disks.Add(sd);
                        _fdcb(this, sd);
                    }
                    else if (line.StartsWith("!1_deldisk "))
                    {
                        // The remainder must be only the disk number; any extra text makes
                        // TryParse fail.
                        line = line.Substring(11);
                        int disknumber;
                        if (!int.TryParse(line, out disknumber))
                        {
                            Debug.WriteError("invalid 1_deldisk command received, invalid disknumber: " + oline);
                            return;
                        }
                        // Each entry is cast to StoreDisk, and only the first disk with the given
                        // number is removed.
                        for (int i = 0; i < _disks.Count; ++i)
                            if (((StoreDisk)_disks[i]).DiskNumber == disknumber)
                            {
                                Disk d = _disks[i];
                                _disks.RemoveAt(i);
                                _ldcb(this, d);
                                return;
                            }
                        Debug.WriteError("invalid 1_deldisk command received, unrecognized disknumber: " + oline);
                    }
                    else if (line.StartsWith("!1_updatedisk "))
                    {
                        // Unlike newdisk, pairs go to an existing disk with init false, so each
                        // change raises its event. Pairs applied before a malformed one stay
                        // applied.
                        line = line.Substring(14);
                        int i = line.IndexOf(" ");
                        if (i < 0)
                        {
                            Debug.WriteError("invalid 1_updatedisk command received, no space: " + oline);
                            return;
                        }

                        int disknumber;
                        if (!int.TryParse(line.Substring(0, i), out disknumber))
                        {
                            Debug.WriteError("invalid 1_updatedisk command received, invalid disknumber: " + oline);
                            return;
                        }
                        line = line.Substring(i + 1).Trim();
                        String[] pairs = line.Split(new char[] { '|' });
                        StoreDisk sd = null;
                        foreach (StoreDisk d in _disks)
                            if (d.DiskNumber == disknumber)
                            {
                                sd = d;
                                break;
                            }
                        if (sd == null)
                        {
                            Debug.WriteError("invalid 1_updatedisk command received, unrecognized disknumber: " + oline);
                            return;
                        }
                        foreach (String pair in pairs)
                        {
                            i = pair.IndexOf(":");
                            if (i < 0)
                            {
                                Debug.WriteError("invalid 1_updatedisk command received, no colon: " + oline);
                                return;
                            }
                            sd.SetProperty(false, pair.Substring(0, i), pair.Substring(i + 1));
                        }
                    }
                }
                else if (line[0] == '*')
                {
                    // '*' lines answer a request in the form '*', tag, space, reply text.
                    int i = line.IndexOf(" ");
                    if (i < 0)
                    {
                        Debug.WriteError("invalid command received, no tag space: " + oline);
                        return;
                    }
                    int t;
                    // Substring(1, i) keeps the trailing space, which int.TryParse accepts.
                    // Example: for "*12 ok", i = 3, so "12 " parses to 12 and "ok" goes to the
                    // handler stored under tag 12.
                    if (!int.TryParse(line.Substring(1, i), out t))
                    {
                        Debug.WriteError("invalid command received, invalid tag: " + oline);
                        return;
                    }
                    line = line.Substring(i + 1).Trim();
                    try
                    {
                        // If the tag is unknown the indexer throws. The finally still removes the
                        // tag, and the outer catch logs the line, even when the handler itself
                        // throws.
                        _tags[t](line);
                    }
                    finally
                    {
                        // remove it now we're done with it
                        _tags.Remove(t);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, SetProperty or a reply handler are logged here and do
                // not escape ev_line.
                Debug.WriteError(String.Format("error processing command '{0}': {1}", oline, ex.ToString()));
            }
        }

        public int SystemVersion
        {
            get
            {
                return _system_version;
            }
        }

        public String Model
        {
            get
            {
                return _model;
            }
        }

        public bool IsConnected
        {
            get
            {
                // Needs both an assigned socket and Socket.Connected, so it is false while
                // connecting and after _OnLostStore.
                return _sock != null && _sock.Connected;
            }
        }

        public bool IsConnecting
        {
            get
            {
                return _isconnecting;
            }
        }

        public IPAddress IPAddress
        {
            get
            {
                return _ip;
            }
        }

        public IPNP.Serial Serial
        {
            get
            {
                return _serial;
            }
        }

        public IPNP.Device Id
        {
            get
            {
                return _id;
            }
        }

        /// <summary>
        /// Does nothing while there is no socket, such as before the connection completes or after
        /// _OnLostStore.
        /// </summary>
        private void SendNOP()
        {
            if (_sock != null)
                SocketManager.Instance.AddWriter(_sock, Encoding.ASCII.GetBytes("nop\n"));
        }

        public bool Enabled;
    }
}
