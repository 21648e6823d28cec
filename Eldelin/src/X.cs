using System.Text;

namespace Eldelin
{
    public static class X
    {
        /// <summary>
        /// Makes a name safe for an XML attribute: null becomes "" and control characters '_'.
        /// </summary>
        public static string fix(string s)
        {
            if (s == null)
                return "";
            var sb = new StringBuilder(s);
            for (int i = 0; i < sb.Length; i++)
                if (char.IsControl(sb[i]))
                    sb[i] = '_';
            return sb.ToString();
        }
    }
}
