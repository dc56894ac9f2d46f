using System;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.SystemSettings
{
    /// <summary>
    /// Describes the class used to detect and report on changes in the Available Disk Space levels.
    /// </summary>
    public interface IAvailableDiskSpaceMonitor : IDisposable
    {
        /// <summary>
        /// Event indicating that the current Available Disk Space level has changed.
        /// </summary>
        event EventHandler<DiskSpaceLevelChangedEventArgs>? DiskSpaceLevelChanged;

        /// <summary>
        /// Gets the current level of Available Disk Space.
        /// </summary>
        AvailableDiskSpaceLevel CurrentAvailableDiskSpaceLevel { get; }

        /// <summary>
        /// Returns what the Available Disk Space level would be if the indicated number of Megabytes were used.
        /// </summary>
        AvailableDiskSpaceLevel GetLevelAfterAdditionalUsage(ulong additionalUsageMegabytes);

        /// <summary>
        /// Gets details for disk space on the host filesystem.
        /// </summary>
        HostDiskSpaceDetails GetHostDiskSpaceDetails();
    }
}
