/*
 * Counts how many times each distinct item has been added and keeps the item until it has been
 * removed as often as it was added. Each count lives in a small mutable class stored in a C5
 * dictionary, either hashed or a tree. Because that class is a reference type, Add and Remove
 * change the count in place without writing the entry back. Enumeration yields each distinct item
 * once, and EnumerateWithCount pairs each item with its count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C5;

namespace Eldelin {
    public class RefCounter<T> : IEnumerable<T> {
        C5.IDictionary<T, refcnt> _t;

        public RefCounter() : this(false) {
        }

        /// <summary>
        /// The tree variant orders keys by their default comparer, so enumeration follows that
        /// order.
        /// </summary>
        public RefCounter(bool sorted) {
            if (sorted) {
                _t = new TreeDictionary<T, refcnt>();
            } else {
                _t = new HashDictionary<T, refcnt>();
            }
        }

        public RefCounter(IEqualityComparer<T> comparer) {
            _t = new HashDictionary<T, refcnt>(comparer);
        }

        public int Count {
            get {
                return _t.Count;
            }
        }

        /// <summary>
        /// Returns true only when the item was not yet present and a count of 1 is created;
        /// otherwise it bumps the existing count.
        /// </summary>
        public bool Add(T t) {
            refcnt r;
            if (!_t.Find(ref t, out r)) {
                _t.Add(t, new refcnt(1));
                return true;
            } else {
                r.cnt++;
                return false;
            }
        }

        public bool Contains(T t) {
            return _t.Contains(t);
        }

        /// <summary>
        /// Throws if the item was never added. Example: after adding x twice, the first Remove
        /// returns false and leaves a count of 1, and the second returns true and drops x.
        /// </summary>
        public bool Remove(T t) {
            refcnt r;
            if (!_t.Find(ref t, out r)) {
                throw new Exception(String.Format("could not find key {0} in refcounter", t));
            }

            r.cnt--;
            if (r.cnt == 0) {
                _t.Remove(t);
                return true;
            } else {
                return false;
            }
        }

        public void Clear() {
            _t.Clear();
        }

        #region IEnumerable<T> Members
        IEnumerator<T> IEnumerable<T>.GetEnumerator() {
            foreach(var kvp in _t.Keys) {
                yield return kvp;
            }
        }
        #endregion

        #region IEnumerable Members
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            foreach (var k in _t.Keys) {
                yield return k;
            }
        }
        #endregion

        /// <summary>
        /// Yields each distinct item with its current count, widened to uint.
        /// </summary>
        public IEnumerable<System.Collections.Generic.KeyValuePair<T,uint>> EnumerateWithCount {
            get {
                foreach(var kvp in _t) {
                    yield return new System.Collections.Generic.KeyValuePair<T,uint>(kvp.Key, kvp.Value.cnt);
                }
            }
        }

        /// <summary>
        /// Copies only the distinct items, not one entry per reference.
        /// </summary>
        public void CopyTo(T[] arr, int p) {
            _t.Keys.CopyTo(arr, p);
        }

        private class refcnt {
            public ushort cnt;
            public refcnt(ushort c) {
                cnt = c;
            }
        }
    }

}
