using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Eldelin
{
    public static class Utils
    {
        /// <summary>
        /// Creates the directory and any missing parents; an existing directory is fine.
        /// </summary>
        public static void MkDir(string dir)
        {
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Moves src over dst, replacing dst if it exists.
        /// </summary>
        public static void AtomicFileMove(string src, string dst)
        {
            if (File.Exists(dst))
                File.Replace(src, dst, null);
            else
                File.Move(src, dst);
        }

        /// <summary>
        /// Reads the stream line by line on a background thread until it ends, handing each line
        /// to the callback.
        /// </summary>
        public static void DumpProcessStream(Stream s, Callback<string> online)
        {
            new Thread(delegate()
            {
                try
                {
                    using (var sr = new StreamReader(s))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                            online(line);
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A serial of up to 16 characters is kept as its ASCII bytes, zero-padded; a longer text
        /// must be a GUID. IPNP.Serial turns the first form back into the text.
        /// </summary>
        public static Guid SerialToGuid(string serial)
        {
            if (serial.Length > 16)
                return UID.DecodeGUID(serial);
            var b = new byte[16];
            Encoding.ASCII.GetBytes(serial, 0, serial.Length, b, 0);
            return new Guid(b);
        }

        /// <summary>
        /// IPv4 settings of one interface: the mask is a contiguous netmask, the gateway lies in
        /// the address's subnet, and neither is that subnet's network or broadcast address nor
        /// the same as the other.
        /// </summary>
        public static bool IsValidIPInfo(IPAddress ip, IPAddress mask, IPAddress gw)
        {
            if (ip.GetAddressBytes().Length != 4 || mask.GetAddressBytes().Length != 4 || gw.GetAddressBytes().Length != 4)
                return false;
            uint a = ToUInt(ip), m = ToUInt(mask), g = ToUInt(gw);
            if (m == 0 || ((~m + 1) & ~m) != 0)
                return false;
            foreach (var h in new uint[] { a, g })
                if ((h & ~m) == 0 || (h | m) == 0xFFFFFFFF)
                    return false;
            return a != g && (a & m) == (g & m);
        }

        private static uint ToUInt(IPAddress addr)
        {
            var b = addr.GetAddressBytes();
            return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        }
    }
}
