/*
 * MainViewModel exposes a ViewModelDictionary of ItemViewModel entries keyed by string, created
 * once in the constructor. KeyCollection is a read-only view of an ObservableDictionary's keys
 * that asks the dictionary for count, membership and enumeration on each call, so it follows later
 * changes without a copy. ViewModelDictionary only fixes the generic arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ImageDownloader
{
    public class MainViewModel : INotifyPropertyChanged
    {
        public MainViewModel()
        {
            this.Items = new ViewModelDictionary();
        }

        /// <summary>
        /// The private setter keeps the dictionary fixed after construction, so no change
        /// notification is raised for Items itself.
        /// </summary>
        public ViewModelDictionary Items { get; private set; }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
    public class KeyCollection<TKey, TValue> : ImmutableCollectionBase<TKey>
    {
        ObservableDictionary<TKey, TValue> dictionary;
        public KeyCollection(ObservableDictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
        }

        public override int Count
        {
            get { return dictionary.Count; }
        }

        public override bool Contains(TKey item)
        {
            return dictionary.ContainsKey(item);
        }

        public override void CopyTo(TKey[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException();

            // The index and room are not checked first: with fewer than Count slots from
            // arrayIndex on, the array write throws IndexOutOfRangeException after some keys are
            // already copied.
            foreach (var item in dictionary)
            {
                array[arrayIndex++] = item.Key;
            }
        }

        /// <summary>
        /// Being an iterator, it yields keys lazily as the caller walks it instead of building a
        /// list.
        /// </summary>
        public override IEnumerator<TKey> GetEnumerator()
        {
            foreach (var item in dictionary)
            {
                yield return item.Key;
            }
        }
    }
    public class ViewModelDictionary : ObservableDictionary<string, ItemViewModel>
    {
        public ViewModelDictionary()
            : base()
        {

        }
    }

}
