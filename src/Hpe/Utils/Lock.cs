using System;
using System.Threading;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A held monitor lock: <c>using (Lock.On(syncRoot)) { ... }</c> enters the monitor of the
    /// given object and disposing the returned value exits it. Like <c>lock</c>, it is re-entrant
    /// on the owning thread.
    /// <para>
    /// By default acquiring waits as long as it takes. After <see cref="UseShortTiming"/> (test
    /// runs), a wait longer than <see cref="ShortTimingAcquireTimeout"/> is treated as a deadlock
    /// and throws <see cref="TimeoutException"/>, so a test fails instead of hanging.
    /// </para>
    /// </summary>
    public readonly struct Lock : IDisposable
    {
        /// <summary>
        /// The longest wait for a lock once <see cref="UseShortTiming"/> was called.
        /// </summary>
        public static readonly TimeSpan ShortTimingAcquireTimeout = TimeSpan.FromSeconds(30);

        private static TimeSpan _acquireTimeout = Timeout.InfiniteTimeSpan;

        private readonly object? _lockObject;

        private Lock(object lockObject)
        {
            _lockObject = lockObject;
        }

        /// <summary>
        /// Switches every later acquisition to the short timeout.
        /// </summary>
        public static void UseShortTiming()
        {
            _acquireTimeout = ShortTimingAcquireTimeout;
        }

        /// <summary>
        /// Enters the monitor of <paramref name="lock"/> and returns the held lock.
        /// </summary>
        public static Lock On(object @lock) => On(@lock, default);

        /// <summary>
        /// Enters the monitor of <paramref name="lock"/> for the code at
        /// <paramref name="callerInfo"/>, which is named if the wait times out.
        /// </summary>
        public static Lock On(object @lock, CallerInfo callerInfo)
        {
            Require.NotNull(@lock);
            TimeSpan timeout = _acquireTimeout;
            if (!Monitor.TryEnter(@lock, timeout))
            {
                string caller = callerInfo.MemberName == null ? "" : $" for {callerInfo}";
                throw new TimeoutException(
                    $"Lock on {@lock.GetType().Name} not acquired within {timeout}{caller}; likely deadlock.");
            }

            return new Lock(@lock);
        }

        /// <summary>
        /// Exits the monitor entered by <see cref="On(object)"/>.
        /// </summary>
        public void Dispose()
        {
            if (_lockObject != null)
            {
                Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// Where a lock is taken from, as captured by the caller's [CallerFilePath],
        /// [CallerMemberName] and [CallerLineNumber] parameters.
        /// </summary>
        public readonly record struct CallerInfo(string? FilePath, string? MemberName, int LineNumber)
        {
            public override string ToString() => $"{MemberName} ({FilePath}:{LineNumber})";
        }
    }
}
