/*
 * Keeps values in a two-level dictionary, keyed first by category and then by key. Every member
 * locks the outer dictionary, so calls from different threads do not interleave. An inner
 * dictionary is created on the first Add to its category and dropped once Remove empties it.
 * Readers get single items, copies or counts, never the inner dictionaries themselves.
 */
using System.Collections.Generic;

namespace talvivia.delta4n.utils
{
    /// <summary>
    /// Items stored by category, then by key. Safe to use from several threads.
    /// </summary>
    public class MapOfMaps<K1, K2, V>
    {
        protected readonly Dictionary<K1, Dictionary<K2, V>> mMaps = new Dictionary<K1, Dictionary<K2, V>>();

        public void Add(K1 pCategory, K2 pKey, V pItem)
        {
            lock (mMaps)
            {
                Dictionary<K2, V> map;
                if (!mMaps.TryGetValue(pCategory, out map))
                {
                    map = new Dictionary<K2, V>();
                    mMaps[pCategory] = map;
                }
                // Indexer assignment replaces an item with the same key instead of throwing as
                // Dictionary.Add would.
                map[pKey] = pItem;
            }
        }

        public void Remove(K1 pCategory, K2 pKey)
        {
            lock (mMaps)
            {
                Dictionary<K2, V> map;
                if (mMaps.TryGetValue(pCategory, out map))
                {
                    // Removing an unknown key or category does nothing.
                    map.Remove(pKey);
                    if (map.Count == 0)
                    {
                        // Dropping the emptied inner map keeps categories that hold nothing out of
                        // the outer dictionary.
                        mMaps.Remove(pCategory);
                    }
                }
            }
        }

        /// <summary>
        /// The item, or the default value when there is none.
        /// </summary>
        public V Get(K1 pCategory, K2 pKey)
        {
            lock (mMaps)
            {
                Dictionary<K2, V> map;
                V item;
                if (mMaps.TryGetValue(pCategory, out map) && map.TryGetValue(pKey, out item))
                {
                    return item;
                }
                // For a reference type V this is null, so a stored null and a missing item look
                // the same to the caller.
                return default(V);
            }
        }

        /// <summary>
        /// A copy of the category's items; empty for an unknown category.
        /// </summary>
        public Dictionary<K2, V> GetMap(K1 pCategory)
        {
            lock (mMaps)
            {
                Dictionary<K2, V> map;
                if (mMaps.TryGetValue(pCategory, out map))
                {
                    // The caller may read or change the copy after the lock is released without
                    // touching the store; the items themselves are shared, not cloned.
                    return new Dictionary<K2, V>(map);
                }
                return new Dictionary<K2, V>();
            }
        }

        public void Clear()
        {
            lock (mMaps)
            {
                mMaps.Clear();
            }
        }

        public int ItemsCount
        {
            get
            {
                lock (mMaps)
                {
                    int count = 0;
                    foreach (Dictionary<K2, V> map in mMaps.Values)
                    {
                        // Sums across categories, so categories with 3 and 2 items give 5.
                        count += map.Count;
                    }
                    return count;
                }
            }
        }
    }
}
