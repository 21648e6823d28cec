/*
 * Converts DateTime to int epoch seconds and back: the input is taken to UTC first, and the result
 * comes back as local time.
 */
using System;

namespace Eldelin
{
    /// <summary>
    /// C time: whole seconds since 1970-01-01 UTC.
    /// </summary>
    public static class TimeUtils
    {
        static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static int GetCTime(DateTime t)
        {
            // The int cast drops any fraction of a second.
            return (int)(t.ToUniversalTime() - _epoch).TotalSeconds;
        }

        public static DateTime GetDateTimeFromCTime(int ctime)
        {
            return _epoch.AddSeconds(ctime).ToLocalTime();
        }
    }
}
