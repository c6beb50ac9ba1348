/*
 * Keeps key-value pairs in a Dictionary for lookup and, alongside it, a chain of Entry nodes from
 * first to last for insertion order. Every write goes through Add, the indexer, Remove or Clear.
 * Each updates both structures and then calls OnCollectionChanged, so a bound list control sees an
 * Add, Replace, Remove or Reset carrying the pair's position in the chain. Enumeration walks the
 * chain rather than the dictionary, which keeps the order stable. The explicit ICollection members
 * route back to these same methods, so pairs changed through that interface raise the same events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ImageDownloader
{
    /// <summary>
    /// Dictionary that enumerates its pairs in insertion order and reports each change with the
    /// pair's index in that order, so a list control can show it. Not thread safe; callers lock.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// A node of the insertion-order chain; its Index is the pair's position, shifted by the
        /// node when an earlier entry is removed.
        /// </summary>
        private class Entry : DoubleLinkListNode
        {
            public TKey Key;
            public TValue Value;

            /// <summary>
            /// previous is the chain's current last node, or null when the dictionary is empty, and
            /// is handed with index to the base node.
            /// </summary>
            public Entry(Entry previous, int index, TKey key, TValue value)
                : base(previous, index)
            {
                Key = key;
                Value = value;
            }

            /// <summary>
            /// Built afresh on each read, so a pair handed out in an event or by enumeration keeps
            /// the value it had then. The indexer relies on this to capture the old pair before
            /// overwriting Value.
            /// </summary>
            public KeyValuePair<TKey, TValue> Pair
            {
                get { return new KeyValuePair<TKey, TValue>(Key, Value); }
            }
        }

        /// <summary>
        /// Maps each key to its node for lookup. Its Count is the dictionary's Count and, while the
        /// chain's indexes stay compact, also the index the next added pair gets.
        /// </summary>
        private Dictionary<TKey, Entry> entries = new Dictionary<TKey, Entry>();
        /// <summary>
        /// Head and tail of the insertion-order chain; both are null whenever the dictionary is
        /// empty, after Clear or after removing the only pair.
        /// </summary>
        private Entry first;
        private Entry last;

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public int Count
        {
            get { return entries.Count; }
        }

        public ICollection<TKey> Keys
        {
            get { return new KeyCollection<TKey, TValue>(this); }
        }

        public ICollection<TValue> Values
        {
            get { return new ValueCollection<TKey, TValue>(this); }
        }

        /// <summary>
        /// Setting a missing key adds it; setting an existing one replaces its value in place.
        /// </summary>
        public TValue this[TKey key]
        {
            get { return entries[key].Value; }
            set
            {
                Entry entry;
                // A missing key goes through Add, so listeners see an Add at the end rather than a
                // Replace.
                if (!entries.TryGetValue(key, out entry))
                {
                    Add(key, value);
                    return;
                }
                // The node keeps its place, so the Replace event carries the pair's existing index
                // and Count does not change.
                KeyValuePair<TKey, TValue> old = entry.Pair;
                entry.Value = value;
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, entry.Pair, old, entry.Index));
            }
        }

        public void Add(TKey key, TValue value)
        {
            // Checked before a node is created, so a duplicate key throws while the chain, the
            // dictionary and listeners are untouched.
            if (entries.ContainsKey(key))
                throw new ArgumentException("An item with the same key has already been added.");
            // The new pair's index is Count before insertion. After adding a, b, c (0, 1, 2) and
            // removing b, Count is 2 and d gets index 2, which matches its position because
            // removing b shifted c from 2 to 1.
            Entry entry = new Entry(last, entries.Count, key, value);
            entries.Add(key, entry);
            // Only a pair added to an empty dictionary becomes first; later ones only move last.
            if (first == null)
                first = entry;
            last = entry;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, entry.Pair, entry.Index));
        }

        public bool Remove(TKey key)
        {
            Entry entry;
            if (!entries.TryGetValue(key, out entry))
                return false;
            entries.Remove(key);
            // Head and tail are moved to the entry's neighbours before entry.Remove() is called.
            // Removing the only pair sets both to null.
            if (entry == first)
                first = (Entry)entry.Next;
            if (entry == last)
                last = (Entry)entry.Previous;
            entry.Remove();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, entry.Pair, entry.Index));
            return true;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            Entry entry;
            bool found = entries.TryGetValue(key, out entry);
            // A missing key gives default(TValue) and false, unlike the indexer's getter, which
            // lets the Dictionary throw KeyNotFoundException.
            value = found ? entry.Value : default(TValue);
            return found;
        }

        public bool ContainsKey(TKey key)
        {
            return entries.ContainsKey(key);
        }

        public void Clear()
        {
            // Nodes are not unlinked one by one. Once first, last and the dictionary are dropped,
            // enumeration no longer reaches them, and a single Reset tells listeners to reload
            // everything.
            entries.Clear();
            first = last = null;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Walks from first along Next, so pairs come out in insertion order and a replaced
            // value keeps its pair's place.
            for (Entry entry = first; entry != null; entry = (Entry)entry.Next)
                yield return entry.Pair;
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Copied to a local so a handler unsubscribing between the null check and the call
            // cannot make it null.
            NotifyCollectionChangedEventHandler handler = CollectionChanged;
            if (handler != null)
                handler(this, e);
            PropertyChangedEventHandler countHandler = PropertyChanged;
            // Count only changes on Add, Remove and Reset, so a Replace raises no PropertyChanged.
            if (countHandler != null && e.Action != NotifyCollectionChangedAction.Replace)
                countHandler(this, new PropertyChangedEventArgs("Count"));
        }

        #region ICollection<KeyValuePair<TKey, TValue>> members
        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
        {
            get { return false; }
        }

        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            TValue value;
            // Matches the value as well as the key, using the default equality comparer for
            // TValue.
            return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
        }

        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            // Copies pairs in chain order, starting at arrayIndex.
            foreach (KeyValuePair<TKey, TValue> pair in this)
                array[arrayIndex++] = pair;
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes only when both key and value match; a key whose value differs stays, and
            // false is returned.
            return ((ICollection<KeyValuePair<TKey, TValue>>)this).Contains(item) && Remove(item.Key);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
