using System;
using System.IO;
using System.Threading;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.SystemSettings
{
    /// <summary>
    /// Watches the free space of one drive and raises <see cref="DiskSpaceChangedEvent"/> each time
    /// a check finds it on the watched side of a threshold. The drive is checked every
    /// <see cref="CheckInterval"/> until the notifier is disposed.
    /// </summary>
    public sealed class DiskSpaceEventNotifier : IDisposable
    {
        /// <summary>How often the drive's free space is read.</summary>
        public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(10);

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly string _driveLetter;
        private readonly Comparison _comparison;
        private readonly ulong _threshold;
        private readonly Timer? _timer;

        /// <summary>Which side of the threshold raises the event.</summary>
        public enum Comparison
        {
            /// <summary>Free space below the threshold.</summary>
            DriveFreeSpaceLess,

            /// <summary>Free space at or above the threshold.</summary>
            DriveFreeSpaceGreaterOrEqual,
        }

        /// <summary>The drive and its free space when the event was raised.</summary>
        public sealed class DiskSpaceChangedEventArgs : EventArgs
        {
            public DiskSpaceChangedEventArgs(string driveLetter, ulong freeSpace)
            {
                DriveLetter = driveLetter;
                FreeSpace = freeSpace;
            }

            public string DriveLetter { get; }

            /// <summary>The free space in bytes.</summary>
            public ulong FreeSpace { get; }
        }

        /// <summary>Raised on a thread-pool thread when a check finds the free space past the threshold.</summary>
        public event EventHandler<DiskSpaceChangedEventArgs>? DiskSpaceChangedEvent;

        /// <param name="driveLetter">The drive, e.g. "C".</param>
        /// <param name="comparison">Which side of <paramref name="threshold"/> raises the event.</param>
        /// <param name="threshold">The free space in bytes.</param>
        public DiskSpaceEventNotifier(string driveLetter, Comparison comparison, ulong threshold)
        {
            _driveLetter = driveLetter;
            _comparison = comparison;
            _threshold = threshold;

            // Below 0 or at least ulong.MaxValue can never hold, so no checks are made at all.
            bool canFire = comparison == Comparison.DriveFreeSpaceLess ? threshold > 0 : threshold < ulong.MaxValue;
            if (canFire)
            {
                _timer = new Timer(_ => Check(), null, CheckInterval, CheckInterval);
            }
        }

        /// <summary>Whether <paramref name="freeSpace"/> is on the side of the threshold that raises the event.</summary>
        private bool IsPastThreshold(ulong freeSpace) =>
            _comparison == Comparison.DriveFreeSpaceLess ? freeSpace < _threshold : freeSpace >= _threshold;

        private void Check()
        {
            ulong freeSpace;
            try
            {
                freeSpace = (ulong)new DriveInfo(_driveLetter).AvailableFreeSpace;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _log.Warn($"Unable to read the free space of {_driveLetter}: {e.Message}");
                return;
            }

            if (IsPastThreshold(freeSpace))
            {
                DiskSpaceChangedEvent?.Invoke(this, new DiskSpaceChangedEventArgs(_driveLetter, freeSpace));
            }
        }

        public void Dispose() => _timer?.Dispose();
    }
}
