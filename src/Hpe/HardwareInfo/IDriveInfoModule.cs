using System.Collections.Generic;

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Reads the host's fixed volumes, the places the client offers for installing games.
/// </summary>
public interface IDriveInfoModule
{
    /// <summary>
    /// The fixed volumes that are ready, each read afresh; a volume that can't be read is skipped.
    /// </summary>
    IEnumerable<VolumeInfo> GetFixedVolumeInfo();
}
