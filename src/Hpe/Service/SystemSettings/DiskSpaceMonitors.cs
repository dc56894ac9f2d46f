/*
 * Classifies the free space on the drive that holds the user app data folder into
 * AvailableDiskSpaceLevel values, using a table of low thresholds sorted from highest to lowest,
 * and reports when the level changes. After the current level is read, the monitor arms two
 * notifiers: one for free space falling below the current band and one for free space rising above
 * it, each offset by one megabyte. When either notifier fires, both are disposed, the level is
 * recomputed from the reported free space, subscribers are told, and a new pair is armed around
 * the new level. Callers can also ask which level a planned usage would lead to, or ask for raw
 * free and total bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Google.Hpe.HardwareInfo;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;

using Google.Hpe.Utils;

namespace Google.Hpe.Service.SystemSettings
{
    /// <summary>
    /// Payload for DiskSpaceLevelChanged: the drive letter the notifier reported and the level
    /// mapped from its free-space reading.
    /// </summary>
    public sealed class DiskSpaceLevelChangedEventArgs : EventArgs
    {
        public string DriveLetter;
        public AvailableDiskSpaceLevel Level;
    }

    public sealed class AvailableDiskSpaceMonitor : IAvailableDiskSpaceMonitor
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly string _driveLetter;
        /// <summary>
        /// Both notifiers are replaced together on every level change and cleared by Dispose. They
        /// stay null when monitoring was never enabled.
        /// </summary>
        private DiskSpaceEventNotifier _lowDiskSpaceNotifier;
        private DiskSpaceEventNotifier _highDiskSpaceNotifier;

        // A list of Level and associated "low watermark" AvailableDiskSpace values.
        private struct LevelToAvailableSpaceMap
        {
            internal AvailableDiskSpaceLevel Level;
            internal ulong LowThreshold;
        }

        /// <summary>
        /// 1 &lt;&lt; 30 is 1,073,741,824 bytes; the shift is computed as an int and still fits.
        /// </summary>
        public const ulong Gigabyte = 1 << 30;
        public const ulong Megabyte = 1 << 20;
        /// <summary>
        /// A band added around each threshold, so that a reading hovering at a boundary does not
        /// flip levels back and forth. The level changes only after free space moves a full
        /// megabyte past the edge.
        /// </summary>
        private const ulong Hysteresis = Megabyte;

        /// <summary>
        /// Implements IAvailableDiskSpaceMonitor interface
        /// </summary>
        public event EventHandler<DiskSpaceLevelChangedEventArgs> DiskSpaceLevelChanged;
        
        public AvailableDiskSpaceLevel CurrentAvailableDiskSpaceLevel { get; private set; }

        /// <summary>
        /// Must stay sorted by descending LowThreshold. MapFreeSpaceToLevel takes the first match,
        /// and GetHighWatermarkFreeSpace reads the previous entry as the next better level. The
        /// zero threshold on Critical makes every reading match some entry.
        /// </summary>
        private readonly List<LevelToAvailableSpaceMap> _lowWatermarks = new()
        {
            new LevelToAvailableSpaceMap { Level = AvailableDiskSpaceLevel.Normal, LowThreshold = 8 * Gigabyte },
            new LevelToAvailableSpaceMap { Level = AvailableDiskSpaceLevel.Low, LowThreshold = 6 * Gigabyte },
            new LevelToAvailableSpaceMap { Level = AvailableDiskSpaceLevel.Severe, LowThreshold = 4 * Gigabyte },
            new LevelToAvailableSpaceMap { Level = AvailableDiskSpaceLevel.SevereNoAppSessions, LowThreshold = 3 * Gigabyte },
            new LevelToAvailableSpaceMap { Level = AvailableDiskSpaceLevel.Critical, LowThreshold = 0 },
        };

        public AvailableDiskSpaceMonitor(IBattlestarEnvironment battlestarEnvironment)
        {
            // The drive letter must be non-null. It is fixed for the monitor's lifetime and is
            // used for every DriveInfo read and for both notifiers.
            _driveLetter = Require.NotNull(battlestarEnvironment.UserAppDataFolderDriveLetter);
            CurrentAvailableDiskSpaceLevel = GetCurrentAvailableDiskSpaceLevel();

            // An Unknown level means free space could not be read. No notifiers are created, the
            // level stays Unknown, and DiskSpaceLevelChanged never fires.
            if (CurrentAvailableDiskSpaceLevel != AvailableDiskSpaceLevel.Unknown)
            {
                _log.Info($"free space level {CurrentAvailableDiskSpaceLevel} for {_driveLetter}.",  $"Enabling monitoring.");
                SubscribeDiskSpaceEvent(CurrentAvailableDiskSpaceLevel);
            }
            else
            {
                _log.Warn($"Could not get the details for {_driveLetter}. Not enabling monitoring.");
            }
        }

        /// <summary>
        /// The low notifier triggers below the current level's threshold minus the hysteresis, and
        /// the high notifier triggers at or above the next better level's threshold plus the
        /// hysteresis. Example at Severe: low fires under 4 GB minus 1 MB, and high fires at 6 GB
        /// plus 1 MB or more.
        /// </summary>
        private void SubscribeDiskSpaceEvent(AvailableDiskSpaceLevel freeSpaceLevel) {
            _lowDiskSpaceNotifier = new DiskSpaceEventNotifier(_driveLetter, DiskSpaceEventNotifier.Comparison.DriveFreeSpaceLess,
                GetLowWatermarkFreeSpace(freeSpaceLevel));
            _lowDiskSpaceNotifier.DiskSpaceChangedEvent += OnDiskSpaceChanged;

            _highDiskSpaceNotifier = new DiskSpaceEventNotifier(_driveLetter, DiskSpaceEventNotifier.Comparison.DriveFreeSpaceGreaterOrEqual,
                GetHighWatermarkFreeSpace(freeSpaceLevel));
            _highDiskSpaceNotifier.DiskSpaceChangedEvent += OnDiskSpaceChanged;
        }

        /// <summary>
        /// Since each DiskSpaceEventNotifier is for a specific <=DiskSpaceChangedThreshold or >=DiskSpaceChangedThreshold
        /// we can to create a new DiskSpaceEventNotifier using the new level after an event. 
        /// </summary>
        private void OnDiskSpaceChanged(object sender, DiskSpaceEventNotifier.DiskSpaceChangedEventArgs e)
        {
            // The old notifiers are dropped because their thresholds belong to the previous level;
            // a new pair is created from the recomputed level at the end of this handler.
            _highDiskSpaceNotifier.Dispose();
            _lowDiskSpaceNotifier.Dispose();

            var oldLevel = CurrentAvailableDiskSpaceLevel;
            // The level comes from the free space carried by the event, not from a fresh DriveInfo
            // read.
            CurrentAvailableDiskSpaceLevel = MapFreeSpaceToLevel(e.FreeSpace);

            _log.Info($"disk space level for {e.DriveLetter} ({e.FreeSpace}) changed from {oldLevel} to",
                $"{CurrentAvailableDiskSpaceLevel}");
            DiskSpaceLevelChanged?.Invoke(this, new DiskSpaceLevelChangedEventArgs{DriveLetter = e.DriveLetter, Level = CurrentAvailableDiskSpaceLevel});

            // If free space jumped several bands at once, the new thresholds come straight from
            // the new level's own band, so no intermediate levels are reported.
            SubscribeDiskSpaceEvent(CurrentAvailableDiskSpaceLevel);
        }

        private AvailableDiskSpaceLevel GetCurrentAvailableDiskSpaceLevel()
        {
            var availableSpaceBytes = GetAvailableDiskSpaceBytes();
            if (availableSpaceBytes == null) return AvailableDiskSpaceLevel.Unknown; // error getting disk space

            var currentLevel = MapFreeSpaceToLevel(availableSpaceBytes.Value);
            _log.Info($"setting current disk level to {currentLevel} based on current free", $" space ({availableSpaceBytes.Value / (double)Gigabyte:N2} GB)");
            return currentLevel;
        }

        /// <summary>
        /// Gives the level that free space would fall to if additionalUsageMegabytes were used now,
        /// based on a fresh read. Returns Unknown when the read fails.
        /// </summary>
        public AvailableDiskSpaceLevel GetLevelAfterAdditionalUsage(ulong additionalUsageMegabytes)
        {
            var availableSpaceBytes = GetAvailableDiskSpaceBytes();
            if (availableSpaceBytes == null) return AvailableDiskSpaceLevel.Unknown; // error getting disk space

            var additionalUsageBytes = additionalUsageMegabytes * Megabyte;
            // The subtraction is clamped at zero so that a usage larger than the free space cannot
            // wrap the unsigned value; that case maps to Critical. Example: 7 GB free and 2048 MB
            // of usage leaves 5 GB, which maps to Severe.
            return MapFreeSpaceToLevel(availableSpaceBytes.Value > additionalUsageBytes ? availableSpaceBytes.Value - additionalUsageBytes : 0);
        }

        /// <summary>
        /// Returns null when the drive is not ready or DriveInfo throws, logging a warning in both
        /// cases.
        /// </summary>
        public HostDiskSpaceDetails GetHostDiskSpaceDetails()
        {
            try
            {
                var driveInfo = new DriveInfo(_driveLetter);
                if (driveInfo.IsReady)
                {
                    return new HostDiskSpaceDetails()
                    {
                        HostFreeSpaceBytes = driveInfo.AvailableFreeSpace,
                        HostTotalSpaceBytes = driveInfo.TotalSize
                    };
                }

                _log.Warn($"Drive {_driveLetter} is not ready.");
            }
            catch (Exception ex)
            {
                _log.Warn($"Unable to get drive info with exception: {ex}");
            }

            return null;
        }

        private ulong? GetAvailableDiskSpaceBytes()
        {
            try
            {
                var drive = new DriveInfo(_driveLetter);
                // There is no IsReady check here. Any exception from DriveInfo, such as a drive
                // that is not ready, becomes null, which callers see as Unknown.
                return (ulong)drive.AvailableFreeSpace;
            }
            catch (Exception exception)
            {
                _log.Warn($"Unable to get available free space for {_driveLetter}: {exception}");
                return null;
            }
        }

        private AvailableDiskSpaceLevel MapFreeSpaceToLevel(ulong freeSpace)
        {
            // Example: 5 GB free skips Normal (8 GB) and Low (6 GB) and stops at Severe (4 GB); 2
            // GB falls through to Critical.
            return _lowWatermarks.FirstOrDefault(i => i.LowThreshold <= freeSpace).Level;
        }

        private ulong GetLowWatermarkFreeSpace(AvailableDiskSpaceLevel availableDiskSpaceLevel)
        {
            var lowThreshold = _lowWatermarks.FirstOrDefault(i => i.Level == availableDiskSpaceLevel).LowThreshold;
            // Thresholds at or below one megabyte, such as Critical's zero, give 0 instead of
            // wrapping. A level missing from the table yields the default entry, whose threshold
            // is 0, with the same result.
            return lowThreshold <= Hysteresis ? 0 : lowThreshold - Hysteresis;
        }

        private ulong GetHighWatermarkFreeSpace(AvailableDiskSpaceLevel availableDiskSpaceLevel)
        {
            // The entry before the current level is the next better level, and its threshold is
            // the upper edge of the current band.
            var index = _lowWatermarks.FindIndex(i => i.Level == availableDiskSpaceLevel) - 1;
            // Normal has no better level, so its high watermark is ulong.MaxValue. A level missing
            // from the table gives index -2 and the same result.
            if (index < 0) return ulong.MaxValue;
            var lowThreshold = _lowWatermarks[index].LowThreshold;
            // Guards against overflow when adding the hysteresis. With the table's values the
            // result is always lowThreshold plus 1 MB, for example 8 GB plus 1 MB when the level
            // is Low.
            return ulong.MaxValue - lowThreshold <= Hysteresis ? ulong.MaxValue : lowThreshold + Hysteresis;
        }

        public void Dispose() {
            // Interlocked.Exchange takes each notifier out of its field atomically, so concurrent
            // or repeated Dispose calls detach and dispose each notifier at most once.
            var highNotifier = Interlocked.Exchange(ref _highDiskSpaceNotifier, null);
            if (highNotifier != null)
            {
                highNotifier.DiskSpaceChangedEvent -= OnDiskSpaceChanged;
                highNotifier.Dispose();
            }

            var lowNotifier = Interlocked.Exchange(ref _lowDiskSpaceNotifier, null);
            if (lowNotifier != null)
            {
                lowNotifier.DiskSpaceChangedEvent -= OnDiskSpaceChanged;
                lowNotifier.Dispose();
            }
        }
    }
}
