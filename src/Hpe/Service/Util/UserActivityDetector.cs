namespace Google.Hpe.Service.Util;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Reads the time of the user's last keyboard or mouse input in this session from Windows
/// (GetLastInputInfo).
/// </summary>
public sealed class UserActivityDetector : IUserActivityDetector
{
    /// <inheritdoc />
    public TimeSpan GetTimeSpanSinceLastUserActivity()
    {
        var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
        {
            // Unknown: counted as input just now, so the user is not taken for idle.
            return TimeSpan.Zero;
        }

        // Both are milliseconds since boot in 32 bits; the unsigned difference survives the
        // wrap-around after 49.7 days.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);
}
