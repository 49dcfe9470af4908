using System.Collections.Generic;

namespace BrivoZo
{
    static public partial class Extensions
    {
        /// <summary>
        /// Fill an array with a particular value
        /// </summary>
        /// <typeparam name="T">Any type the array can contain</typeparam>
        /// <param name="array">array to fill</param>
        /// <param name="value">Value to fill with</param>
        public static void Fill<T>(this T[] array, T value)
        {
            // Each slot receives the same value, so a reference type is shared by every slot.
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }

        /// <summary>
        /// Return a copy of an existing List<T>
        /// </summary>
        /// <typeparam name="T">Any object that the list can contain</typeparam>
        /// <param name="list">list to copy</param>
        public static List<T> Clone<T>(this List<T> list)
        {
            // Shallow copy; the elements themselves are shared.
            return new List<T>(list);
        }

        /// <summary>
        /// Return a copy of an existing Stack<T>
        /// </summary>
        /// <typeparam name="T">Any object that the stack can contain</typeparam>
        /// <param name="stack">stack to copy</param>
        public static Stack<T> Clone<T>( this Stack<T> stack)
        {
            // Copy to an array
            T[] array = new T[stack.Count];
            // CopyTo writes the top of the stack first, and pushing the reversed array back keeps
            // the same top.
            stack.CopyTo(array, 0);
            // Reverse the array
            System.Array.Reverse( array );
            // Construct a new stack using the populated array.
            return new Stack<T>(array);
        }

        /// <summary>
        /// Remove an item from a queue
        /// </summary>
        /// <typeparam name="T">(object that the queue can contain)</typeparam>
        /// <param name="queue">(queue to remove item from)</param>
        /// <param name="value">(item to remove)</param>
        public static void Remove<T>(this Queue<T> queue, T value) where T : IComparable<T>
        {
            // Every item equal to value is removed, not just the first, and the order of the
            // others is kept.
            var kept = queue.Where(s => s.CompareTo(value) != 0).ToList();
            queue.Clear();
            foreach (T item in kept)
                queue.Enqueue(item);
        }
    }
}
