using System.Diagnostics;

namespace Google.Hpe.Service.Util;

/// <summary>
/// Starts processes, as an injectable dependency.
/// </summary>
public interface IProcessUtil
{
    /// <summary>
    /// Starts a process that may bring its window to the foreground; <paramref name="tookForeground"/>
    /// tells whether it was allowed to.
    /// </summary>
    Process? StartWithFocus(ProcessStartInfo startInfo, out bool tookForeground);
}
