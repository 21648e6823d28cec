using System.Collections.Generic;

namespace Eldelin
{
    /// <summary>
    /// Options given as "-key=value", "--key=value" or "/key=value"; a bare "-key" has the value
    /// "1". Other arguments are not options.
    /// </summary>
    public class CommandLine
    {
        readonly Dictionary<string, string> _opts = new Dictionary<string, string>();

        public CommandLine(string[] args)
        {
            foreach (var a in args)
            {
                if (!a.StartsWith("-") && !a.StartsWith("/"))
                    continue;
                var kv = a.TrimStart('-', '/').Split(new char[] { '=' }, 2);
                _opts[kv[0]] = kv.Length > 1 ? kv[1] : "1";
            }
        }

        /// <summary>
        /// null when the option was not given.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string v;
                return _opts.TryGetValue(key, out v) ? v : null;
            }
        }
    }
}
