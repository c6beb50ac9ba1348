/*
 * Provides a doubly linked list node that tracks its position, and a read-only view over the
 * values of an ObservableDictionary. The node constructors and Remove shift the Index of every
 * following node, so indices stay consecutive as nodes come and go. ValueCollection counts, copies
 * and enumerates values in the order in which the dictionary enumerates its pairs.
 */
using System;
using System.Collections.Generic;

namespace ImageDownloader
{
    public class DoubleLinkListNode
    {
        public DoubleLinkListNode Previous;
        public DoubleLinkListNode Next;
        public int Index;
        /// <summary>
        /// Links the node in after previous with the given index; the new node starts with no
        /// successor.
        /// </summary>
        public DoubleLinkListNode(DoubleLinkListNode previous, int index)
        {
            Previous = previous;
            Next = null;
            Index = index;
            if (Previous != null) Previous.Next = this;
        }

        /// <summary>
        /// Inserts before next and takes its index, then adds one to every following node. For
        /// example, inserting before nodes 2, 3 and 4 makes the new node 2 and shifts them to 3, 4
        /// and 5. next must not be null, because its Index is read first.
        /// </summary>
        public DoubleLinkListNode(DoubleLinkListNode previous, DoubleLinkListNode next)
        {
            Previous = previous;
            Next = next;
            Index = next.Index;
            if (Previous != null) Previous.Next = this;
            if (Next != null)
            {
                Next.Previous = this;
                IncrementForward();
            }
        }

        /// <summary>
        /// Unlinks the node and lowers every later index by one; removing node 2 turns 3 and 4 into
        /// 2 and 3. The removed node keeps its own links.
        /// </summary>
        public void Remove()
        {
            if (Previous != null) Previous.Next = Next;
            if (Next != null) Next.Previous = Previous;
            DecrementForward();
        }
        private void DecrementForward()
        {
            if (Next != null)
            {
                // One recursive call per following node, so the call depth grows with the length
                // of the rest of the list.
                Next.Index--;
                Next.DecrementForward();
            }
        }
        private void IncrementForward()
        {
            if (Next != null)
            {
                Next.Index++;
                Next.IncrementForward();
            }
        }
    }
    public class ValueCollection<TKey, TValue> : ImmutableCollectionBase<TValue>
    {
        ObservableDictionary<TKey, TValue> dictionary;
        public ValueCollection(ObservableDictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
        }
        public override int Count
        {
            get
            {
                return dictionary.Count;
            }
        }
        /// <summary>
        /// Only a null array is checked. Too little room after arrayIndex fails on the array write
        /// partway through the copy.
        /// </summary>
        public override void CopyTo(TValue[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException();


            foreach (var pair in dictionary)
            {
                array[arrayIndex] = pair.Value;
                arrayIndex++;
            }
        }
        /// <summary>
        /// Lazy: each value is read from the dictionary as the caller advances.
        /// </summary>
        public override IEnumerator<TValue> GetEnumerator()
        {
            foreach (var pair in dictionary)
            {
                yield return pair.Value;
            }
        }


    }
}
