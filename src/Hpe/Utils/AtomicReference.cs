using System.Threading;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A reference that is read and swapped atomically. It is a mutable struct meant to be held in
    /// a field or a captured local (never copied): the default value is null. Comparisons are by
    /// reference.
    /// </summary>
    public struct AtomicReference<T>
        where T : class?
    {
        private T? _value;

        /// <summary>
        /// The current reference, read and written with full fences.
        /// </summary>
        public T? Value
        {
            get => Volatile.Read(ref _value);
            set => Interlocked.Exchange(ref _value, value);
        }

        /// <summary>
        /// Sets the reference to <paramref name="newValue"/> only if it is currently the same
        /// object as <paramref name="expected"/>. Returns whether the reference was set.
        /// </summary>
        public bool CompareAndSet(T? expected, T? newValue) =>
            ReferenceEquals(Interlocked.CompareExchange(ref _value, newValue, expected), expected);

        /// <summary>
        /// Sets the reference and returns the one it replaced.
        /// </summary>
        public T? GetAndSet(T? newValue) => Interlocked.Exchange(ref _value, newValue);

        public override string? ToString() => Value?.ToString();
    }
}
