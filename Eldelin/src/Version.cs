using System;

namespace Eldelin
{
    /// <summary>
    /// A build number with its text for display. The VERSION file holds the
    /// build on its first line and, optionally, the display text on its second.
    /// </summary>
    public class Version
    {
        public int Build { get; private set; }
        public string DisplayValue { get; private set; }

        public Version(int build, string display)
        {
            Build = build;
            DisplayValue = display;
        }

        public static Version Deserialize(string s)
        {
            var lines = s.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int build = Convert.ToInt32(lines[0].Trim());
            return new Version(build, lines.Length > 1 ? lines[1].Trim() : build.ToString());
        }
    }
}
