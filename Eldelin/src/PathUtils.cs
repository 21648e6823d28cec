/*
 * Path helpers. Combine folds any number of parts through Path.Combine from left to right.
 * StripUNCShare removes the server and share prefix from a UNC path, or the segment after
 * /remote/, and returns any other path unchanged.
 */
using System;
using System.IO;

namespace Eldelin
{
	public class PathUtils
	{
		public static string Combine(params string[] parts)
		{
			// Needs at least one part.
			string ret = parts[0];
			for (int i = 1; i < parts.Length; i++)
				ret = System.IO.Path.Combine(ret, parts[i]);
			return ret;
		}

		public static string StripUNCShare(string path)
		{
			string ret;

			if (path.StartsWith(@"\\"))
			{
				try
				{
					int i = path.IndexOf(@"\", 2);
					int j = path.IndexOf(@"\", i +1);
					// Takes the text after the share. For \\server\share\dir\file, i is 8 and j is
					// 14, giving dir\file.
					ret = path.Substring(j + 1);
				}
				catch
				{
					// Oops.  String is badly formed, punt.
					ret = path;
				}
			}
			else if (path.StartsWith(@"/remote/"))
			{
				// Pull off the sharename.
				int i = path.IndexOf(@"/", 8);
				// For /remote/host/rest the slash after host is at 12, giving rest.
				return path.Substring(i + 1);
			}
			else
			{
				ret = path;
			}

			return ret;
		}
	}
}
