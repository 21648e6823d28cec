/*
 * Counts hits for each category and event pair in one dictionary shared by the whole process. Hit
 * and Snapshot both lock it, so a snapshot holds every counter as it stood at a single moment.
 */
using System.Collections.Generic;

namespace Eldelin
{
    /// <summary>
    /// Process-wide hit counters by category and event.
    /// </summary>
    public static class Stats
    {
        internal class _HitCount
        {
            public long HitCount;
        }

        static readonly Dictionary<Pair<string, string>, _HitCount> _hits = new Dictionary<Pair<string, string>, _HitCount>();

        public static void Hit(string category, string ev)
        {
            lock (_hits)
            {
                _HitCount h;
                var k = new Pair<string, string>(category, ev);
                // The first hit of a pair creates its counter, so after one Hit that pair's count
                // is 1.
                if (!_hits.TryGetValue(k, out h))
                    _hits[k] = h = new _HitCount();
                h.HitCount++;
            }
        }

        public static StatsSnapshot Snapshot()
        {
            lock (_hits)
            {
                // New counter objects are copied in, so later hits do not change a snapshot
                // already taken.
                var copy = new Dictionary<Pair<string, string>, _HitCount>();
                foreach (var kv in _hits)
                    copy[kv.Key] = new _HitCount() { HitCount = kv.Value.HitCount };
                return new StatsSnapshot(copy);
            }
        }
    }
}
