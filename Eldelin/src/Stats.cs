/*
 * Turns hit counts keyed by (category, event) pairs into a ranked snapshot. StatsSnapshot groups
 * the entries by the pair's First value and builds one CategoryStats per group. It then orders the
 * categories by total hits, highest first.
 */
using System;
using System.Collections.Generic;

namespace Eldelin
{
	public class EventStats
	{
		public string Name { get; private set; }
		public long HitCount { get; private set; }

		public EventStats(string name, long hitcount)
		{
			Name = name;
			HitCount = hitcount;
		}
	}

	public class CategoryStats
	{
		public IEnumerable<EventStats> Events { get; private set; }

		public string Name { get; private set; }
		public long HitCount { get; private set; }

		/// <summary>
		/// HitCount is the sum of the events' counts; the passed list is sorted in place, highest
		/// count first, and kept as Events.
		/// </summary>
		internal CategoryStats(string name, List<EventStats> hc)
		{
			Name = name;

			foreach (var eh in hc)
				HitCount += eh.HitCount;

			hc.Sort((EventStats x, EventStats y) => y.HitCount.CompareTo(x.HitCount));
			Events = hc;
		}
	}

	public class StatsSnapshot
	{
		public IEnumerable<CategoryStats> Categories { get; private set; }
		
		internal StatsSnapshot(Dictionary<Pair<string, string>, Stats._HitCount> hits)
		{
			var categories = new Dictionary<string, List<EventStats>>();

			foreach (KeyValuePair<Pair<string, string>, Stats._HitCount> h in hits)
			{
				List<EventStats> es;

				// Creates a category's list when its first event arrives.
				if (!categories.TryGetValue(h.Key.First, out es))
					es = categories[h.Key.First] = new List<EventStats>();

				es.Add(new EventStats(h.Key.Second, h.Value.HitCount));
			}

			var cats = new List<CategoryStats>();
			foreach (KeyValuePair<string, List<EventStats>> ce in categories)
				cats.Add(new CategoryStats(ce.Key, ce.Value));

			cats.Sort((CategoryStats x, CategoryStats y) => y.HitCount.CompareTo(x.HitCount));
			Categories = cats;
		}
	}
}
