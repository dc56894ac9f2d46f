/*
 * Chooses the guest user-data disk's filesystem and size from experiment flags, user overrides and
 * free host space. An explicit ext4 or f2fs format override, matched without regard to case, wins.
 * Otherwise ext4 is picked only when the flag allows it and the host has enough free space. Size
 * comes from a parsed gigabyte override, then from flag values, then from built-in defaults.
 */
using Google.Hpe.Service;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using System;

namespace Google.Hpe.Service.KiwiEmulator
{
    internal static class GuestDiskConfigCreator
    {
        private const long BytesPerGb = 1024L * 1024L * 1024L;
        /// <summary>
        /// 512 GiB, used when the flag's default size is zero or negative.
        /// </summary>
        private const long DefaultUserDataImageSizeBytes = 512L * 1024 * 1024 * 1024;
        /// <summary>
        /// 20 GiB of free host space, required before ext4 is picked without an override when the
        /// flag gives no positive minimum.
        /// </summary>
        private const long DefaultMinimumFreeHostSpaceForExt4Bytes = 20L * 1024 * 1024 * 1024;

        public static GuestDiskConfig Create(
            ExperimentFlagSnapshot.Types.Features.Types.GuestFilesystemManagementFeature feature,
            string userDataSizeOverrideGb,
            string userDataFormatOverride,
            long hostFreeSpaceBytes)
        {
            // An unparsable, empty or null override gives null, and null times the constant stays
            // null, so the size then falls through to the flag values. Example: "64" gives 64 *
            // 1073741824 = 68719476736 bytes.
            long? sizeOverrideBytes = TryParseLong(userDataSizeOverrideGb) * BytesPerGb;
            long minimumFreeHostSpace = feature.MinimumFreeHostSpaceForExt4Gb > 0
                ? feature.MinimumFreeHostSpaceForExt4Gb * BytesPerGb
                : DefaultMinimumFreeHostSpaceForExt4Bytes;
            bool hasEnoughHostSpace = hostFreeSpaceBytes >= minimumFreeHostSpace;

            // 1. Determine Filesystem Type
            GuestFilesystemType filesystemType = default;
            bool isOverridden = false;

            if (string.Equals(userDataFormatOverride, "ext4", StringComparison.OrdinalIgnoreCase))
            {
                filesystemType = GuestFilesystemType.GuestFilesystemExt4;
                isOverridden = true;
            }
            else if (string.Equals(userDataFormatOverride, "f2fs", StringComparison.OrdinalIgnoreCase))
            {
                filesystemType = GuestFilesystemType.GuestFilesystemF2fs;
                isOverridden = true;
            }
            else
            {
                filesystemType = (feature.EnableExt4ForNewUserdata && hasEnoughHostSpace)
                    ? GuestFilesystemType.GuestFilesystemExt4
                    : GuestFilesystemType.GuestFilesystemF2fs;
            }

            // 2. Determine Size
            long ext4DefaultBytes = feature.DefaultUserdataSizeGb > 0
                ? feature.DefaultUserdataSizeGb * BytesPerGb
                : DefaultUserDataImageSizeBytes;

            // Example: with no override, ext4 chosen and UserdataSizeGb 256, the size is 256 GiB.
            // f2fs always gets the default size, even when UserdataSizeGb is set.
            long size = sizeOverrideBytes ?? (filesystemType == GuestFilesystemType.GuestFilesystemExt4 && feature.UserdataSizeGb > 0
                ? feature.UserdataSizeGb * BytesPerGb
                : ext4DefaultBytes);

            // False only when f2fs was forced by override, or when f2fs was chosen without
            // override while host space was short.
            bool isCompatible = filesystemType == GuestFilesystemType.GuestFilesystemExt4 || (!isOverridden && hasEnoughHostSpace);

            return new GuestDiskConfig
            {
                UserDataPartitionSizeBytes = size,
                PreferredFilesystemType = filesystemType,
                IsExt4Compatible = isCompatible
            };
        }

        private static long? TryParseLong(string? value)
        {
            if (long.TryParse(value, out long result))
            {
                return result;
            }
            return null;
        }
    }
}
