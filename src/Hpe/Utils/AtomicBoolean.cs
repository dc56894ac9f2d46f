using System.Threading;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A boolean that is read and written atomically. It is a mutable struct meant to be held in a
    /// field (never copied): the default value is false, and the field is updated in place.
    /// </summary>
    public struct AtomicBoolean
    {
        private int _value;

        /// <summary>
        /// The current value, read and written with full fences.
        /// </summary>
        public bool Value
        {
            get => Volatile.Read(ref _value) != 0;
            set => Interlocked.Exchange(ref _value, value ? 1 : 0);
        }

        /// <summary>
        /// Sets the value to <paramref name="newValue"/> only if it currently equals
        /// <paramref name="expectedValue"/>. Returns whether the value was set.
        /// </summary>
        public bool CompareAndSet(bool expectedValue, bool newValue)
        {
            int expectedInt = expectedValue ? 1 : 0;
            return Interlocked.CompareExchange(ref _value, newValue ? 1 : 0, expectedInt) == expectedInt;
        }

        /// <summary>
        /// Sets the value and returns the one it replaced.
        /// </summary>
        public bool GetAndSet(bool newValue) => Interlocked.Exchange(ref _value, newValue ? 1 : 0) != 0;

        /// <summary>
        /// Sets the value and returns whether it went from false to true.
        /// </summary>
        public bool UpdateAndCheckForTransitionToTrue(bool newValue) => !GetAndSet(newValue) && newValue;

        /// <summary>The value, read with a full fence.</summary>
        public static implicit operator bool(AtomicBoolean atomic) => atomic.Value;

        public override string ToString() => Value.ToString();
    }
}
