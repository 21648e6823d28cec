/*
 * Stores dictionary entries that expire. Each value is stored with the time it was last written,
 * and an entry older than the decay time counts as absent when read. Expired entries are not
 * purged. They stay in the inner dictionary until they are overwritten, removed or cleared, and
 * every query filters them out by comparing their age with DateTime.Now at the moment of the call.
 * As a result, a key can be present in one call and gone in the next without any write in between.
 */
using System;
using System.Collections.Generic;

namespace Eldelin {
    public class DecayDictionary<K,V> : IDictionary<K,V> {
        /// <summary>
        /// Pairs a stored value with the time it was last written through Add or the indexer.
        /// </summary>
        private struct _ComposeTime<T> {
            public T Value;
            public DateTime LastUpdated;

            /// <summary>
            /// True only while the age is strictly below the decay time. With a zero or negative
            /// decay time, every entry reads as expired.
            /// </summary>
            public bool UpdatedWithin(TimeSpan decaytime) {
                return (DateTime.Now-LastUpdated)<decaytime;
            }
        }
        private TimeSpan _decaytime;
        /// <summary>
        /// Holds live and expired entries alike. Every public member filters by age rather than
        /// relying on this dictionary's own count or keys.
        /// </summary>
        private Dictionary<K, _ComposeTime<V>> _dict = new Dictionary<K, _ComposeTime<V>>();

        public DecayDictionary(TimeSpan decaytime) {
            _decaytime = decaytime;
        }

        #region IDictionary<K,V> Members

        public void Add(K key, V value) {
            // Throws only for an existing key that has not expired; an expired entry is replaced.
            if (ContainsKey(key)) {
                throw new ArgumentException("An item with the same key has already been added.");
            }
            // Assigning through the indexer replaces any expired entry under the same key and sets
            // a new timestamp.
            _dict[key] = new _ComposeTime<V> { Value=value, LastUpdated=DateTime.Now };
        }

        /// <summary>
        /// Goes through TryGetValue, so an expired key reports false even though it is still
        /// stored.
        /// </summary>
        public bool ContainsKey(K key) {
            V value;
            return TryGetValue(key, out value);
        }

        public ICollection<K> Keys {
            // Returns only keys that have not expired, like Values, Count and enumeration.
            get {
                List<K> ret = new List<K>();
                foreach(var x in _dict) {
                    if (x.Value.UpdatedWithin(_decaytime)) {
                        ret.Add(x.Key);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Removes the stored entry whether or not it has expired, but returns true only if it was
        /// still live. Removing an expired key therefore frees it and returns false.
        /// </summary>
        public bool Remove(K key) {
            _ComposeTime<V> v;
            if (_dict.TryGetValue(key, out v)) {
                _dict.Remove(key);
                return v.UpdatedWithin(_decaytime);
            } else {
                return false;
            }
        }

        /// <summary>
        /// Leaves value as default(V) both when the key is missing and when its entry has expired.
        /// </summary>
        public bool TryGetValue(K key, out V value) {
            _ComposeTime<V> cv;
            if (_dict.TryGetValue(key, out cv)) {
                if (cv.UpdatedWithin(_decaytime)) {
                    value = cv.Value;
                    return true;
                }
            }
            value = default(V);
            return false;
        }

        public ICollection<V> Values {
            get {
                List<V> ret = new List<V>();
                foreach(var x in _dict.Values) {
                    if (x.UpdatedWithin(_decaytime)) {
                        ret.Add(x.Value);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for expired keys as well as missing ones. The
        /// setter always overwrites and resets the timestamp, whereas Add throws when the key is
        /// live.
        /// </summary>
        public V this[K key] {
            get {
                _ComposeTime<V> val;
                if (_dict.TryGetValue(key, out val) && val.UpdatedWithin(_decaytime)) {
                    return val.Value;
                } else {
                    throw new KeyNotFoundException();   
                }
            }
            set {
                _dict[key] = new _ComposeTime<V> { LastUpdated = DateTime.Now, Value = value };
            }
        }

        #endregion

        #region ICollection<KeyValuePair<K,V>> Members

        public void Add(KeyValuePair<K, V> item) {
            Add(item.Key, item.Value);
        }

        public void Clear() {
            _dict.Clear();
        }

        /// <summary>
        /// Checks only the key; the value in the pair is ignored.
        /// </summary>
        public bool Contains(KeyValuePair<K, V> item) {
            return ContainsKey(item.Key);
        }

        /// <summary>
        /// Writes live entries one after another starting at arrayIndex. The array must have room
        /// for them, or the indexing throws.
        /// </summary>
        public void CopyTo(KeyValuePair<K,V>[] array, int arrayIndex) {
            int j = 0;
            foreach(var x in _dict) {
                if (x.Value.UpdatedWithin(_decaytime)) {
                    array[j++ + arrayIndex] = new KeyValuePair<K,V>(x.Key, x.Value.Value);
                }
            }
        }

        /// <summary>
        /// Walks every stored entry on each call, expired ones included, and counts only the live
        /// ones.
        /// </summary>
        public int Count {
            get { 
                int i = 0;
                foreach(var x in _dict) {
                    if (x.Value.UpdatedWithin(_decaytime)) {
                        ++i;
                    }
                }
                return i;
            }
        }

        public bool IsReadOnly {
            get { return false; }
        }

        /// <summary>
        /// Removes the pair only when the key is live and its value equals item.Value under the
        /// default equality comparer.
        /// </summary>
        public bool Remove(KeyValuePair<K, V> item) {
            V value;
            if (!TryGetValue(item.Key, out value) || !EqualityComparer<V>.Default.Equals(value, item.Value)) {
                return false;
            }
            return Remove(item.Key);
        }

        #endregion

        #region IEnumerable<KeyValuePair<K,V>> Members

        /// <summary>
        /// Checks each entry's age as the enumeration reaches it. Writing to the dictionary during
        /// enumeration makes the inner Dictionary's enumerator throw.
        /// </summary>
        public IEnumerator<KeyValuePair<K, V>> GetEnumerator() {
            foreach(var x in _dict) {
                if (x.Value.UpdatedWithin(_decaytime)) {
                    yield return new KeyValuePair<K, V>(x.Key, x.Value.Value);
                }
            }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// The non-generic enumerator yields DictionaryEntry values instead of KeyValuePair.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            foreach(var x in _dict) {
                if (x.Value.UpdatedWithin(_decaytime)) {
                    yield return new System.Collections.DictionaryEntry(x.Key, x.Value.Value);
                }
            }
        }

        #endregion
    }
}
