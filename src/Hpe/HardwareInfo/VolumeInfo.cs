namespace Google.Hpe.HardwareInfo;

/// <summary>
/// A fixed volume of the host that games can be installed on.
/// </summary>
/// <param name="Name">The drive's root, such as "C:\".</param>
/// <param name="VolumeId">The volume's own name, "\\?\Volume{GUID}\", which stays when its letter changes.</param>
/// <param name="VolumeLabel">The label the user gave the volume; may be empty.</param>
/// <param name="TotalSizeBytes">The volume's size.</param>
/// <param name="AvailableFreeSpaceBytes">The free space the current user may use.</param>
public sealed record VolumeInfo(
    string Name,
    string VolumeId,
    string VolumeLabel,
    long TotalSizeBytes,
    long AvailableFreeSpaceBytes);
