using System;
using System.IO;
using System.Threading;

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Watches the free space of one drive and raises <see cref="DiskSpaceChangedEvent"/> once, when the
/// free space first compares to the threshold as asked (below it, or at or above it). The drive is
/// polled; a notifier that has fired stays silent, so the owner makes a new one for the next threshold.
/// </summary>
public sealed class DiskSpaceEventNotifier : IDisposable
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(10);

    private readonly string _driveLetter;
    private readonly Comparison _comparison;
    private readonly ulong _threshold;
    private readonly Func<string, ulong?> _readFreeSpace;
    private readonly Timer _timer;
    private int _fired;

    /// <summary>How the drive's free space is compared to the threshold.</summary>
    public enum Comparison
    {
        DriveFreeSpaceLess,
        DriveFreeSpaceGreaterOrEqual,
    }

    /// <summary>The drive whose free space crossed the threshold, and its free space in bytes.</summary>
    public sealed class DiskSpaceChangedEventArgs : EventArgs
    {
        public DiskSpaceChangedEventArgs(string driveLetter, ulong freeSpace)
        {
            DriveLetter = driveLetter;
            FreeSpace = freeSpace;
        }

        public string DriveLetter { get; }

        public ulong FreeSpace { get; }
    }

    /// <summary>Raised once, on a thread-pool thread, when the free space meets the comparison.</summary>
    public event EventHandler<DiskSpaceChangedEventArgs>? DiskSpaceChangedEvent;

    public DiskSpaceEventNotifier(string driveLetter, Comparison comparison, ulong threshold)
        : this(driveLetter, comparison, threshold, ReadFreeSpace, DefaultPollInterval)
    {
    }

    internal DiskSpaceEventNotifier(string driveLetter, Comparison comparison, ulong threshold,
        Func<string, ulong?> readFreeSpace, TimeSpan pollInterval)
    {
        _driveLetter = driveLetter;
        _comparison = comparison;
        _threshold = threshold;
        _readFreeSpace = readFreeSpace;
        _timer = new Timer(_ => Poll(), null, pollInterval, pollInterval);
    }

    /// <summary>Reads the free space once and raises the event if it meets the comparison.</summary>
    internal void Poll()
    {
        if (Volatile.Read(ref _fired) != 0 || _readFreeSpace(_driveLetter) is not { } freeSpace)
        {
            return;
        }

        var met = _comparison == Comparison.DriveFreeSpaceLess ? freeSpace < _threshold : freeSpace >= _threshold;
        if (met && Interlocked.Exchange(ref _fired, 1) == 0)
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            DiskSpaceChangedEvent?.Invoke(this, new DiskSpaceChangedEventArgs(_driveLetter, freeSpace));
        }
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _fired, 1);
        _timer.Dispose();
    }

    private static ulong? ReadFreeSpace(string driveLetter)
    {
        try
        {
            return (ulong)new DriveInfo(driveLetter).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
