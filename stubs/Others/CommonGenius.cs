// Stand-in for CommonGenius.Collections' OrderedDictionary: a dictionary that keeps insertion order, indexed by key or position.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CommonGenius.Collections {
    public class OrderedDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> {
        private readonly List<TKey> _keys = new List<TKey>();
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();

        public TValue this[TKey key] {
            get => _values[key];
            set {
                if (!_values.ContainsKey(key)) {
                    _keys.Add(key);
                }

                _values[key] = value;
            }
        }

        public TValue this[int index] => _values[_keys[index]];
        public int Count => _keys.Count;
        public IEnumerable<TKey> Keys => _keys;
        public IEnumerable<TValue> Values => _keys.Select(key => _values[key]);

        public int IndexOfKey(TKey key) => _keys.IndexOf(key);
        public bool ContainsKey(TKey key) => _values.ContainsKey(key);

        public void Add(TKey key, TValue value) {
            _values.Add(key, value);
            _keys.Add(key);
        }

        public bool Remove(TKey key) => _keys.Remove(key) && _values.Remove(key);

        public void Clear() {
            _keys.Clear();
            _values.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() =>
            _keys.Select(key => new KeyValuePair<TKey, TValue>(key, _values[key])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
