using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Google.Hpe.Service.Util;

/// <summary>
/// Starts processes with Windows' permission to take the foreground: a background process may
/// not bring a window to the front by itself, but it may pass that right on to the processes it
/// starts while it holds it.
/// </summary>
public sealed class ProcessUtil : IProcessUtil
{
    private const int AsfwAny = -1;

    public Process? StartWithFocus(ProcessStartInfo startInfo, out bool tookForeground)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        tookForeground = AllowSetForegroundWindow(AsfwAny);
        return Process.Start(startInfo);
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllowSetForegroundWindow(int processId);
}
