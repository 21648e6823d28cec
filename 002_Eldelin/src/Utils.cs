using System;
using System.IO;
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
    }
}
