using System.Threading;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// An int that is read and updated atomically. It is a mutable struct meant to be held in a
    /// field (never copied): the default value is 0, and the field is updated in place.
    /// </summary>
    public struct AtomicInteger
    {
        private int _value;

        /// <summary>
        /// The current value, read and written with full fences.
        /// </summary>
        public int Value
        {
            get => Volatile.Read(ref _value);
            set => Interlocked.Exchange(ref _value, value);
        }

        /// <summary>
        /// Sets the value to <paramref name="newValue"/> only if it currently equals
        /// <paramref name="expected"/>. Returns whether the value was set.
        /// </summary>
        public bool CompareAndSet(int expected, int newValue) =>
            Interlocked.CompareExchange(ref _value, newValue, expected) == expected;

        /// <summary>
        /// Sets the value and returns the one it replaced.
        /// </summary>
        public int GetAndSet(int newValue) => Interlocked.Exchange(ref _value, newValue);

        /// <summary>
        /// Adds one and returns the new value.
        /// </summary>
        public int IncrementAndGet() => Interlocked.Increment(ref _value);

        /// <summary>
        /// Adds one and returns the value before the increment.
        /// </summary>
        public int GetAndIncrement() => Interlocked.Increment(ref _value) - 1;

        /// <summary>
        /// Subtracts one and returns the new value.
        /// </summary>
        public int DecrementAndGet() => Interlocked.Decrement(ref _value);

        public override string ToString() => Value.ToString();
    }
}
