using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Represents the configuration for the guest Android image disk.
    /// </summary>
    /// <remarks>
    /// This class is used to pass configuration information applicable to the
    /// OS Pre-Boot Step to the Android guest boot step of the Kiwi scenario.
    /// </remarks>
    internal record GuestDiskConfig
    {
        /// <summary>
        /// Gets the size of the user data partition in bytes.
        /// The value is not page aligned.
        /// </summary>
        public long UserDataPartitionSizeBytes { get; init; }

        /// <summary>
        /// Gets the preferred filesystem type for the user data partition.
        /// </summary>
        public GuestFilesystemType PreferredFilesystemType { get; init; }

        /// <summary>
        /// Gets a value indicating whether the user data partition is ext4 compatible.
        /// </summary>
        /// <remarks>
        /// Returns true if the user data partition is already formatted with ext4 filesystem
        /// or must be formatted with ext4 filesystem on first boot.
        /// </remarks>
        public bool IsExt4Compatible { get; init; }
    }
}
