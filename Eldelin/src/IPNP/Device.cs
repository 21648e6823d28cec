using System;

namespace Eldelin.IPNP {
   /// <summary>
   /// A device id or device type: a GUID. Text forms: the forms of UID.DecodeGUID, or up to 8 hex
   /// digits for a short number held in the first 4 bytes (the form of the Devices constants).
   /// </summary>
   public struct Device : IComparable<Device>, IEquatable<Device> {
      private readonly Guid _g;

      /// <summary>Matches every device as a destination.</summary>
      public static readonly Device Any = new Device(new Guid(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 }));

      public Device(Guid g) {
         _g = g;
      }
      public Device(string s) {
         s = s.Trim();
         _g = s.Length <= 8 ? new Guid(Convert.ToInt32(s, 16), 0, 0, new byte[8]) : UID.DecodeGUID(s);
      }

      public Guid ToGuid() {
         return _g;
      }

      /// <summary>
      /// A short number as 4 hex digits (at least), else the GUID as 32 hex digits.
      /// </summary>
      public override string ToString() {
         byte[] b = _g.ToByteArray();
         for (int i = 4; i < 16; i++)
            if (b[i] != 0)
               return _g.ToString("N");
         return BitConverter.ToInt32(b, 0).ToString("x4");
      }

      public int CompareTo(Device o) {
         return _g.CompareTo(o._g);
      }
      public bool Equals(Device o) {
         return _g == o._g;
      }
      public override bool Equals(object o) {
         return o is Device && Equals((Device)o);
      }
      public override int GetHashCode() {
         return _g.GetHashCode();
      }
      public static bool operator ==(Device a, Device b) {
         return a._g == b._g;
      }
      public static bool operator !=(Device a, Device b) {
         return a._g != b._g;
      }
   }
}
