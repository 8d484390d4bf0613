using System;
using System.Collections.Generic;

namespace DuplicatePhotoRemover
{
    /// <summary>
    /// Keeps one value per file path in memory for as long as the program runs, so a second search
    /// over the same files skips the native work for them.
    /// </summary>
    public class Cache<T>
    {
        private Dictionary<string, T> items = new Dictionary<string, T>();

        /// <summary>
        /// Item1 holds the paths found in the cache and Item2 the others, each in input order.
        /// </summary>
        public Tuple<List<string>, List<string>> DivideKeys(IEnumerable<string> keys)
        {
            var found = new List<string>();
            var missing = new List<string>();
            foreach (string key in keys)
            {
                (items.ContainsKey(key) ? found : missing).Add(key);
            }
            return Tuple.Create(found, missing);
        }
        public bool TryGet(string key, out T value)
        {
            return items.TryGetValue(key, out value);
        }
        public void Set(string key, T value)
        {
            items[key] = value;
        }
    }
}
