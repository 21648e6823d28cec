using System.Collections.Generic;

namespace Eldelin
{
    /// <summary>
    /// Named option bits. A bit string lists names separated by commas or spaces; "name" sets a
    /// bit, "-name" clears it, "name=value" gives it a value. A later string overrides an earlier.
    /// </summary>
    public class Bits
    {
        readonly SortedDictionary<string, string> _bits = new SortedDictionary<string, string>();

        public void ApplyBitString(string s)
        {
            if (s == null)
                return;
            foreach (var b in s.Split(new char[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (b.StartsWith("-"))
                {
                    _bits.Remove(b.Substring(1));
                    continue;
                }
                var kv = b.Split(new char[] { '=' }, 2);
                _bits[kv[0]] = kv.Length > 1 ? kv[1] : null;
            }
        }

        public override string ToString()
        {
            var l = new List<string>();
            foreach (var kv in _bits)
                l.Add(kv.Value == null ? kv.Key : kv.Key + "=" + kv.Value);
            return string.Join(",", l.ToArray());
        }
    }
}
