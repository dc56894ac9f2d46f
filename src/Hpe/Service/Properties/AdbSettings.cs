namespace Google.Hpe.Service.Properties;

/// <summary>
/// Settings of the ADB bridge to the emulator: the adb and adbproxy executables, their ports and
/// the guest trace options. Read-only, each holding its default.
/// </summary>
public sealed class AdbSettings
{
    /// <summary>The one instance the code reads.</summary>
    public static AdbSettings Default { get; } = new();

    /// <summary>Whether ADB may be offered at all (both executables must also exist).</summary>
    public bool AdbEnabled { get; } = true;

    /// <summary>The adb executable.</summary>
    public string AdbExecutable { get; } = @"..\emulator\adb.exe";

    /// <summary>The adbproxy executable that bridges the host port to the emulator.</summary>
    public string AdbProxyExecutable { get; } = @"..\emulator\adbproxy.exe";

    /// <summary>The host port that adb connects to.</summary>
    public int AdbPort { get; } = 5555;

    /// <summary>The port adbproxy forwards to, on the emulator side.</summary>
    public int AdbProxyPort { get; } = 5556;

    /// <summary>Whether adbproxy listens on all interfaces instead of only the local one.</summary>
    public bool AdbRemote { get; } = false;

    /// <summary>The length of a guest performance trace, as perfetto's -t value.</summary>
    public string PerfettoTime { get; } = "10s";

    /// <summary>The trace categories passed to perfetto.</summary>
    public string PerfettoParameters { get; } = "sched freq idle am wm gfx view input";
}
