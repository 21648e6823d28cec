using System;
using System.IO;

namespace Eldelin
{
    /// <summary>
    /// Locates a helper tool by base name in the application directory, then along PATH. Managed
    /// tools are "name.exe"; native tools and shell scripts carry ".exe" and ".cmd" on Windows and
    /// ".sh" for scripts elsewhere. Exe and Dir throw when the tool was not found.
    /// </summary>
    public class ToolInfo
    {
        public enum ExecutableType { Managed, Native, Shell }

        string _exe;
        string _name;

        public string Exe { get { _Check(); return _exe; } }
        public string Dir { get { _Check(); return Path.GetDirectoryName(_exe); } }
        public bool Found { get { return _exe != null; } }

        public ToolInfo(string basename, ExecutableType type)
        {
            bool win = Path.DirectorySeparatorChar == '\\';
            _name = basename + (type == ExecutableType.Managed ? ".exe"
                : type == ExecutableType.Shell ? (win ? ".cmd" : ".sh")
                : (win ? ".exe" : ""));
            var dirs = (AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"))
                .Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var d in dirs)
            {
                try
                {
                    var p = Path.Combine(d, _name);
                    if (File.Exists(p)) { _exe = Path.GetFullPath(p); break; }
                }
                catch { }
            }
        }

        void _Check()
        {
            if (_exe == null)
                throw new Exception("External tool binary not found: " + _name);
        }
    }
}
