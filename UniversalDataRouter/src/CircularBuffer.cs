/*
 * Fixed-size queue in which _head and _tail are ever-increasing counters; a counter modulo
 * Capacity gives the slot, and Count is head minus tail. Enqueue reserves a slot by advancing
 * _head with a compare-exchange, then writes the item. Dequeue, one consumer at a time, spins on
 * its slot, swapping in null until an item appears, then advances _tail. Null marks an empty slot,
 * which is why null items are rejected.
 */
#region Using Directives

using System;
using System.Runtime.CompilerServices;
using System.Threading;

#endregion

namespace UniversalDataRouter
{
    /// <summary>
    /// Circular buffer which supports multiple producer / multiple consumer threads.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class CircularBuffer<T>
        where T : class
    {
        #region Fields

        private readonly T[] _buffer;
        /// <summary>
        /// Counts slots reserved so far: with capacity 100, head 105 and tail 7 give Count 98, and
        /// the next write goes to slot 5.
        /// </summary>
        private long _head;
        private long _tail;
        /// <summary>
        /// Held by Dequeue from reading _tail to advancing it, so two consumers never take the
        /// same slot.
        /// </summary>
        private readonly object _dequeueLock = new object();

        #endregion

        #region Constructors

        public CircularBuffer(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Capacity should be greater than zero.");
            }

            Capacity = capacity;
            _buffer = new T[capacity];
        }

        #endregion

        #region Properties

        public int Capacity { get; }

        public int Count
        {
            get
            {
                var tail = Volatile.Read(ref _tail);
                var head = Volatile.Read(ref _head);
                return (int) (head - tail);
            }
        }

        #endregion

        #region Public methods

        public bool Enqueue(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            long tail, head;
            do
            {
                tail = Volatile.Read(ref _tail);
                head = Volatile.Read(ref _head);

                // When the buffer is full this returns false and the item is not stored.
                if (head - tail >= Capacity)
                {
                    return false;
                }
            } while (Interlocked.CompareExchange(ref _head, head + 1, head) != head);

            Volatile.Write(ref _buffer[head % Capacity], item);

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T Dequeue()
        {
            lock (_dequeueLock)
            {
                var tail = Volatile.Read(ref _tail);

                var idx = (int) (tail % Capacity);
                T item;
                do
                {
                    // The slot may be empty or reserved but not yet written, so this loops until a
                    // producer's write lands.
                    item = Interlocked.Exchange(ref _buffer[idx], default(T));
                } while (item == null);

                Volatile.Write(ref _tail, tail + 1);

                return item;
            }
        }

        #endregion
    }
}
