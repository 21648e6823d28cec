// IPNP datagram. The code names no wire format around the items, so this one is the project's own:
// one UDP datagram per message, on port EldelinPorts.IPNP (9001), integers little-endian.
//
//   4 bytes   "IPNP"
//   1 byte    version, 1
//   1 byte    kind: 1 broadcast (a device's announcement), 2 request (a reply is expected),
//             3 request without reply, 4 response
//   16 bytes  transaction id (a Guid; the request's id in its response, empty in a broadcast)
//   16 bytes  source serial, 16 bytes source device, 16 bytes destination serial, 16 bytes
//             destination device (each as Guid bytes, see Serial and Device)
//   2 bytes   item count, then per item: 2 bytes ITEMT, 2 bytes payload length, the payload as the
//             item's Write gives it. An item of unknown type is skipped by its length.
//
// A request goes to the address last heard from its destination serial (its own serial goes to
// itself); while none is known, or to Serial.Any, it goes to the broadcast address. A response goes
// back to the address its request came from. An endpoint delivers requests for its serial or
// Serial.Any and for a device id added with AddDeviceID or Device.Any; responses go to the
// Transaction waiting for their id, at most once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Eldelin.IPNP {
   public delegate void ResponseHandler(Serial src_serial, Device src_devid, Items items);

   /// <summary>
   /// The IPNP transport of this process: one Endpoint, bound at Init to BindAddress and Port, its
   /// broadcasts sent to BroadcastAddress and Port. The addresses are settings: the properties
   /// "ipnp_bind" and "ipnp_broadcast", or set here before Init.
   /// </summary>
   public static class IO {
      public delegate void IncomingBroadcastHandler(IPAddress src_addr, Serial src_serial, Device src_devid, Items items);
      public delegate void IncomingMessageHandler(Guid transaction_id, IPAddress src_addr, Serial src_serial, Device src_devid, Device dest_devid, Items items);

      public static IPAddress BindAddress = _Setting("ipnp_bind", IPAddress.Any);
      public static IPAddress BroadcastAddress = _Setting("ipnp_broadcast", IPAddress.Broadcast);
      public static int Port = EldelinPorts.IPNP;

      static readonly Endpoint _ep = new Endpoint();

      static IPAddress _Setting(string key, IPAddress def) {
         var p = new EldelinProperty("", key);
         return p.Exists ? IPAddress.Parse(p.String) : def;
      }

      public static event IncomingBroadcastHandler IncomingBroadcast {
         add { _ep.IncomingBroadcast += value; }
         remove { _ep.IncomingBroadcast -= value; }
      }
      public static event IncomingMessageHandler IncomingMessage {
         add { _ep.IncomingMessage += value; }
         remove { _ep.IncomingMessage -= value; }
      }

      /// <summary>Opens the endpoint under Debug.Serial; later calls do nothing.</summary>
      public static void Init() {
         lock (_ep) {
            if (_ep.LocalEndPoint == null)
               _ep.Start(Debug.Serial, new IPEndPoint(BindAddress, Port), new IPEndPoint(BroadcastAddress, Port));
         }
      }

      public static IPEndPoint LocalEndPoint { get { return _ep.LocalEndPoint; } }

      public static void AddDeviceID(Device dev) {
         _ep.AddDeviceID(dev);
      }

      public static void Respond(Guid transaction_id, Device src, Serial dest_serial, Device dest_devid, Items items) {
         _ep.Respond(transaction_id, src, dest_serial, dest_devid, items);
      }

      public static void Broadcast(Device src, Items items) {
         _ep.Broadcast(src, items);
      }

      internal static Endpoint Default {
         get { Init(); return _ep; }
      }
   }

   /// <summary>
   /// One IPNP socket with its identity. IO holds the process's own; a stand-in device opens one of
   /// its own on its own address.
   /// </summary>
   public class Endpoint {
      const byte BROADCAST = 1, REQUEST = 2, REQUEST_NOACK = 3, RESPONSE = 4;
      static readonly byte[] _magic = { (byte)'I', (byte)'P', (byte)'N', (byte)'P', 1 };

      Socket _sock;
      Serial _serial;
      IPEndPoint _broadcast;
      readonly HashSet<Device> _devs = new HashSet<Device>();
      readonly Dictionary<Serial, IPEndPoint> _seen = new Dictionary<Serial, IPEndPoint>();
      readonly Dictionary<Guid, IPEndPoint> _requests = new Dictionary<Guid, IPEndPoint>();
      readonly Dictionary<Guid, ResponseHandler> _pending = new Dictionary<Guid, ResponseHandler>();

      public event IO.IncomingBroadcastHandler IncomingBroadcast;
      public event IO.IncomingMessageHandler IncomingMessage;

      public IPEndPoint LocalEndPoint { get; private set; }

      public void AddDeviceID(Device dev) {
         lock (_devs)
            _devs.Add(dev);
      }

      public void Start(Serial serial, IPEndPoint bind, IPEndPoint broadcast) {
         _serial = serial;
         _broadcast = broadcast;
         _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
         _sock.EnableBroadcast = true;
         _sock.Bind(bind);
         var local = (IPEndPoint)_sock.LocalEndPoint;
         LocalEndPoint = local;
         lock (_seen)
            _seen[serial] = local.Address.Equals(IPAddress.Any) ? new IPEndPoint(IPAddress.Loopback, local.Port) : local;
         new Thread(_Receive) { IsBackground = true, Name = "IPNP " + local }.Start();
      }

      public void Close() {
         SocketManager.Instance.Shutdown(_sock);
      }

      /// <summary>Sends a device's announcement to the broadcast address.</summary>
      public void Broadcast(Device src, Items items) {
         _Send(_broadcast, BROADCAST, Guid.Empty, src, Serial.Any, Device.Any, items);
      }

      public void Respond(Guid transaction_id, Device src, Serial dest_serial, Device dest_devid, Items items) {
         IPEndPoint to;
         lock (_requests) {
            if (_requests.TryGetValue(transaction_id, out to))
               _requests.Remove(transaction_id);
         }
         _Send(to ?? _Where(dest_serial), RESPONSE, transaction_id, src, dest_serial, dest_devid, items);
      }

      /// <summary>
      /// Sends a request; a given callback gets the first response with its id. The wait for it
      /// ends after a minute.
      /// </summary>
      internal void Request(Device src, Serial dest_serial, Device dest_devid, Items items, ResponseHandler cb) {
         var tid = Guid.NewGuid();
         if (cb != null) {
            lock (_pending)
               _pending[tid] = cb;
            SocketManager.Instance.AddTimer(60000, () => { lock (_pending) _pending.Remove(tid); });
         }
         _Send(_Where(dest_serial), cb != null ? REQUEST : REQUEST_NOACK, tid, src, dest_serial, dest_devid, items);
      }

      IPEndPoint _Where(Serial serial) {
         IPEndPoint ep;
         lock (_seen) {
            if (serial != Serial.Any && _seen.TryGetValue(serial, out ep))
               return ep;
         }
         return _broadcast;
      }

      void _Send(IPEndPoint to, byte kind, Guid tid, Device src, Serial dest_serial, Device dest_devid, Items items) {
         var ms = new MemoryStream();
         var w = new BinaryWriter(ms);
         w.Write(_magic);
         w.Write(kind);
         w.Write(tid.ToByteArray());
         w.Write(_serial.ToGuid().ToByteArray());
         w.Write(src.ToGuid().ToByteArray());
         w.Write(dest_serial.ToGuid().ToByteArray());
         w.Write(dest_devid.ToGuid().ToByteArray());
         w.Write((ushort)items.Count);
         foreach (IItem item in items) {
            w.Write(item.ItemType);
            long lenpos = ms.Position;
            w.Write((ushort)0);
            item.Write(w);
            long end = ms.Position;
            ms.Position = lenpos;
            w.Write((ushort)(end - lenpos - 2));
            ms.Position = end;
         }
         _sock.SendTo(ms.GetBuffer(), (int)ms.Length, SocketFlags.None, to);
      }

      void _Receive() {
         var buf = new byte[65536];
         while (true) {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try {
               n = _sock.ReceiveFrom(buf, ref from);
            } catch (SocketException) {
               continue;
            } catch (ObjectDisposedException) {
               return;
            }
            // A socket being shut down reads empty until it is closed.
            if (n == 0)
               continue;
            try {
               _Dispatch(new BinaryReader(new MemoryStream(buf, 0, n)), (IPEndPoint)from);
            } catch (Exception ex) {
               Debug.WriteWarning("IPNP: dropped a datagram from " + from + ": " + ex.Message);
            }
         }
      }

      void _Dispatch(BinaryReader r, IPEndPoint from) {
         byte[] magic = r.ReadBytes(5);
         for (int i = 0; i < _magic.Length; i++)
            if (magic[i] != _magic[i])
               throw new InvalidDataException("not an IPNP datagram");
         byte kind = r.ReadByte();
         var tid = new Guid(r.ReadBytes(16));
         var src_serial = new Serial(new Guid(r.ReadBytes(16)));
         var src_devid = new Device(new Guid(r.ReadBytes(16)));
         var dest_serial = new Serial(new Guid(r.ReadBytes(16)));
         var dest_devid = new Device(new Guid(r.ReadBytes(16)));
         var items = new Items();
         for (int count = r.ReadUInt16(); count > 0; count--) {
            ushort type = r.ReadUInt16();
            var payload = new BinaryReader(new MemoryStream(r.ReadBytes(r.ReadUInt16())));
            switch ((ITEMT)type) {
               case ITEMT.DISCOVERY: items.Add(new DiscoveryItem(payload)); break;
               case ITEMT.QUERY: items.Add(new QueryItem(payload)); break;
               case ITEMT.QUERYRESPONSE: items.Add(new QueryResponseItem(payload)); break;
               case ITEMT.COMMAND: items.Add(new CommandItem(payload)); break;
               case ITEMT.COMMANDRESPONSE: items.Add(new CommandResponseItem(payload)); break;
            }
         }
         lock (_seen)
            _seen[src_serial] = from;

         switch (kind) {
            case BROADCAST:
               var b = IncomingBroadcast;
               if (b != null)
                  b(from.Address, src_serial, src_devid, items);
               break;
            case REQUEST:
            case REQUEST_NOACK:
               if (dest_serial != _serial && dest_serial != Serial.Any)
                  return;
               lock (_devs) {
                  if (dest_devid != Device.Any && !_devs.Contains(dest_devid))
                     return;
               }
               if (kind == REQUEST) {
                  lock (_requests)
                     _requests[tid] = from;
                  SocketManager.Instance.AddTimer(60000, () => { lock (_requests) _requests.Remove(tid); });
               }
               var m = IncomingMessage;
               if (m != null)
                  m(tid, from.Address, src_serial, src_devid, dest_devid, items);
               break;
            case RESPONSE:
               ResponseHandler cb;
               lock (_pending) {
                  if (_pending.TryGetValue(tid, out cb))
                     _pending.Remove(tid);
               }
               if (cb != null)
                  cb(src_serial, src_devid, items);
               break;
         }
      }
   }
}
