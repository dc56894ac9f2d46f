using System;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// Specifies which parts of the LaunchArgs were handled.
/// </summary>
[Flags]
public enum HandledLaunchArgsParts
{
    /// <summary>
    /// Nothing was handled.
    /// </summary>
    None = 0,

    /// <summary>
    /// Miscellaneous stuff was handled.
    /// </summary>
    Miscellaneous = 0x1,

    /// <summary>
    /// Protocol URL-related stuff was handled.
    /// </summary>
    ProtocolUrl = 0x2,
}
