// Stand-in for the C5 collections library (not served by NuGet): only the dictionary members that
// Eldelin/src/RefCounter.cs calls, backed by the framework's Dictionary and SortedDictionary.
using System.Collections;
using System.Collections.Generic;
using SCG = System.Collections.Generic;

namespace C5 {
    public struct KeyValuePair<K, V> {
        public K Key;
        public V Value;

        public KeyValuePair(K key, V value) {
            Key = key;
            Value = value;
        }
    }

    public interface ICollectionValue<T> : SCG.IEnumerable<T> {
        int Count { get; }
        void CopyTo(T[] array, int index);
    }

    public interface IDictionary<K, V> : ICollectionValue<KeyValuePair<K, V>> {
        ICollectionValue<K> Keys { get; }
        bool Find(ref K key, out V value);
        void Add(K key, V value);
        bool Contains(K key);
        bool Remove(K key);
        void Clear();
    }

    public abstract class WrappedDictionary<K, V> : IDictionary<K, V> {
        readonly SCG.IDictionary<K, V> _d;

        protected WrappedDictionary(SCG.IDictionary<K, V> d) {
            _d = d;
        }

        public int Count { get { return _d.Count; } }

        public ICollectionValue<K> Keys { get { return new KeyCollection(_d.Keys); } }

        public bool Find(ref K key, out V value) {
            return _d.TryGetValue(key, out value);
        }

        /// <summary>
        /// A duplicate key throws the framework's ArgumentException here. C5 throws its
        /// DuplicateNotAllowedException instead.
        /// </summary>
        public void Add(K key, V value) { _d.Add(key, value); }
        public bool Contains(K key) { return _d.ContainsKey(key); }
        public bool Remove(K key) { return _d.Remove(key); }
        public void Clear() { _d.Clear(); }

        /// <summary>
        /// Pairs are written one by one, so an array that is too short fails part way through with
        /// IndexOutOfRangeException. C5 checks the range first and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void CopyTo(KeyValuePair<K, V>[] array, int index) {
            foreach (var kv in this) {
                array[index++] = kv;
            }
        }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator() {
            foreach (var kv in _d) {
                yield return new KeyValuePair<K, V>(kv.Key, kv.Value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        class KeyCollection : ICollectionValue<K> {
            readonly SCG.ICollection<K> _keys;
            public KeyCollection(SCG.ICollection<K> keys) { _keys = keys; }
            public int Count { get { return _keys.Count; } }
            public void CopyTo(K[] array, int index) { _keys.CopyTo(array, index); }
            public IEnumerator<K> GetEnumerator() { return _keys.GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }

    public class HashDictionary<K, V> : WrappedDictionary<K, V> {
        public HashDictionary() : base(new Dictionary<K, V>()) { }
        public HashDictionary(IEqualityComparer<K> comparer) : base(new Dictionary<K, V>(comparer)) { }
    }

    public class TreeDictionary<K, V> : WrappedDictionary<K, V> {
        public TreeDictionary() : base(new SortedDictionary<K, V>()) { }
    }
}
