using Google.Hpe.Utils;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Defines the Nexus driver manager, which maintains the driver extraction state.
/// </summary>
public interface INexusDriverManager
{
    /// <summary>
    /// Gets whether the driver is ready for use.
    /// If the driver is invalid, this will return false and trigger ODM file preparation.
    /// </summary>
    public bool GetDriverReady();

    /// <summary>
    /// Marks the current driver as invalid, so it can later be replaced with
    /// a new driver during the next ODM preparation step.
    /// </summary>
    public void MarkDriverInvalid();
}
