using System;
using System.IO;

namespace Eldelin.IPNP {
   /// <summary>
   /// Item types on the wire (Items.cs writes them); the numbers are this project's choice, the
   /// code names none.
   /// </summary>
   public enum ITEMT : ushort {
      DISCOVERY = 1,
      QUERY = 2,
      QUERYRESPONSE = 3,
      COMMAND = 4,
      COMMANDRESPONSE = 5,
   }

   /// <summary>
   /// What a device says about itself in its announcement.
   /// </summary>
   public class DiscoveryItem : IItem {
      public Device DeviceID { get; private set; }
      public Device DeviceType { get; private set; }
      public int Version { get; private set; }

      public DiscoveryItem(Device id, Device type, int version) {
         DeviceID = id;
         DeviceType = type;
         Version = version;
      }

      public ushort ItemType { get { return (ushort)ITEMT.DISCOVERY; } }
      public void Write(BinaryWriter w) {
         // Layout: 16-byte device id, 16-byte device type, int32 version.
         w.Write(DeviceID.ToGuid().ToByteArray());
         w.Write(DeviceType.ToGuid().ToByteArray());
         w.Write(Version);
      }
      internal DiscoveryItem(BinaryReader r) {
         DeviceID = new Device(new Guid(r.ReadBytes(16)));
         DeviceType = new Device(new Guid(r.ReadBytes(16)));
         Version = r.ReadInt32();
      }
   }
}
