using System;
using System.Collections.Generic;

namespace BrivoZo.DSL
{
    /// <summary>
    /// First in, first out queue that can also drop an item from anywhere in it (a process leaving
    /// the scheduler, a transition being cancelled).
    /// </summary>
    public class LinkedQueue<T>
    {
        private readonly LinkedList<T> items = new LinkedList<T>();

        public int Count => items.Count;

        public void Enqueue(T item)
        {
            items.AddLast(item);
        }

        /// <summary>
        /// Throws when the queue is empty, like Queue.Dequeue.
        /// </summary>
        public T Dequeue()
        {
            if (items.Count == 0) throw new InvalidOperationException("Queue empty.");
            T item = items.First.Value;
            items.RemoveFirst();
            return item;
        }

        /// <summary>
        /// Removes the first occurrence; returns false when the item is not queued.
        /// </summary>
        public bool Remove(T item)
        {
            return items.Remove(item);
        }

        /// <summary>
        /// A copy in queue order, so the caller may change the queue while walking it.
        /// </summary>
        public List<T> ToList()
        {
            return new List<T>(items);
        }
    }

    /// <summary>
    /// Queue ordered by the items' CompareTo, smallest first. Items that compare equal leave in
    /// the order they came, so timers or messages due at the same moment keep their order.
    /// </summary>
    public class PriorityQueue<T> where T : IComparable<T>
    {
        private readonly List<T> items = new List<T>();

        public int Count => items.Count;

        public void Enqueue(T item)
        {
            // Binary search for the first item greater than the new one, so equal items stay in
            // arrival order.
            int lo = 0, hi = items.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (items[mid].CompareTo(item) <= 0) lo = mid + 1;
                else hi = mid;
            }
            items.Insert(lo, item);
        }

        public void Add(T item)
        {
            Enqueue(item);
        }

        public T Dequeue()
        {
            T item = Peek();
            items.RemoveAt(0);
            return item;
        }

        public T Peek()
        {
            if (items.Count == 0) throw new InvalidOperationException("Queue empty.");
            return items[0];
        }

        public void Clear()
        {
            items.Clear();
        }
    }

    /// <summary>
    /// Fixed-size buffer keeping the last Capacity items added; once full, each Add drops the
    /// oldest. Index 0 is the oldest item kept.
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly T[] buffer;
        private int start;
        private int count;

        public CircularBuffer(int capacity)
        {
            buffer = new T[capacity];
            start = 0;
            count = 0;
        }

        public int Capacity => buffer.Length;
        public int Count => count;

        public T this[int index] => buffer[(start + index) % buffer.Length];

        public void Add(T item)
        {
            if (count < buffer.Length)
            {
                buffer[(start + count) % buffer.Length] = item;
                count++;
            }
            else
            {
                buffer[start] = item;
                start = (start + 1) % buffer.Length;
            }
        }
    }
}
