using System;

namespace cytaRia
{
    /// <summary>
    /// A list of fixed capacity: adding to a full buffer drops the oldest item. Index 0 is the
    /// oldest item, Count - 1 the newest.
    /// </summary>
    public class RingBuffer<T>
    {
        readonly T[] items;
        int first;

        public RingBuffer(int capacity)
        {
            items = new T[capacity];
        }

        public int Capacity {
            get { return items.Length; }
        }

        public int Count { get; private set; }

        public bool IsFull {
            get { return Count == items.Length; }
        }

        public T this[int index] {
            get { return items[Position(index)]; }
        }

        public void Add(T item)
        {
            if (IsFull)
            {
                items[first] = item;
                first = (first + 1) % items.Length;
            }
            else
            {
                items[(first + Count) % items.Length] = item;
                Count++;
            }
        }

        /// <summary>
        /// Removes the oldest item.
        /// </summary>
        public void RemoveFirst()
        {
            CheckNotEmpty();
            items[first] = default(T);
            first = (first + 1) % items.Length;
            Count--;
        }

        /// <summary>
        /// Removes the newest item.
        /// </summary>
        public void RemoveLast()
        {
            CheckNotEmpty();
            items[Position(Count - 1)] = default(T);
            Count--;
        }

        int Position(int index)
        {
            if (index < 0 || index >= Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return (first + index) % items.Length;
        }

        void CheckNotEmpty()
        {
            if (Count == 0)
            {
                throw new InvalidOperationException("The buffer is empty.");
            }
        }
    }
}
