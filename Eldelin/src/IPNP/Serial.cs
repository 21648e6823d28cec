using System;
using System.Text;

namespace Eldelin.IPNP {
   /// <summary>
   /// A unit's serial, carried as 16 bytes: a serial text of up to 16 ASCII characters is held as
   /// its bytes, zero-padded (Eldelin.Utils.SerialToGuid), anything else as a GUID.
   /// </summary>
   public struct Serial : IComparable<Serial>, IEquatable<Serial> {
      private readonly Guid _g;

      /// <summary>Matches every serial as a destination.</summary>
      public static readonly Serial Any = new Serial(new Guid(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 }));

      public Serial(Guid g) {
         _g = g;
      }
      public Serial(string s) : this(Eldelin.Utils.SerialToGuid(s)) {
      }

      public Guid ToGuid() {
         return _g;
      }

      /// <summary>
      /// The serial text when the bytes are printable ASCII followed by zeros, else the GUID as 32
      /// hex digits; either form reads back through Serial(string).
      /// </summary>
      public override string ToString() {
         byte[] b = _g.ToByteArray();
         int n = 0;
         while (n < 16 && b[n] > 32 && b[n] < 127)
            n++;
         for (int i = n; i < 16; i++)
            if (b[i] != 0)
               return _g.ToString("N");
         return Encoding.ASCII.GetString(b, 0, n);
      }

      public int CompareTo(Serial o) {
         return string.CompareOrdinal(ToString(), o.ToString());
      }
      public bool Equals(Serial o) {
         return _g == o._g;
      }
      public override bool Equals(object o) {
         return o is Serial && Equals((Serial)o);
      }
      public override int GetHashCode() {
         return _g.GetHashCode();
      }
      public static bool operator ==(Serial a, Serial b) {
         return a._g == b._g;
      }
      public static bool operator !=(Serial a, Serial b) {
         return a._g != b._g;
      }
   }
}
