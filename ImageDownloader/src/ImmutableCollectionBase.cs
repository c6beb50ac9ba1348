using System;
using System.Collections;
using System.Collections.Generic;

namespace ImageDownloader
{
    /// <summary>
    /// Read-only ICollection for the live views of a dictionary. Add, Remove and Clear throw
    /// NotSupportedException.
    /// </summary>
    public abstract class ImmutableCollectionBase<T> : ICollection<T>
    {
        public abstract int Count { get; }

        public abstract void CopyTo(T[] array, int arrayIndex);

        public abstract IEnumerator<T> GetEnumerator();

        /// <summary>
        /// Linear search with the default comparer. A view with a faster lookup overrides it.
        /// </summary>
        public virtual bool Contains(T item)
        {
            foreach (T element in this)
            {
                if (EqualityComparer<T>.Default.Equals(element, item))
                    return true;
            }
            return false;
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public void Add(T item)
        {
            throw new NotSupportedException();
        }

        public bool Remove(T item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
