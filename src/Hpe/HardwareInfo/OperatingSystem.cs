namespace Google.Hpe.HardwareInfo;

/// <summary>
/// The host's Windows version (WMI Win32_OperatingSystem).
/// </summary>
/// <param name="Caption">The product name, e.g. "Microsoft Windows 11 Pro".</param>
/// <param name="MajorVersion">The major version, 10 for Windows 10 and 11.</param>
/// <param name="MinorVersion">The minor version.</param>
/// <param name="Build">The build number, e.g. 22631.</param>
public sealed record OperatingSystem(string Caption, int MajorVersion, int MinorVersion, int Build)
{
    /// <summary>
    /// Reads a Win32_OperatingSystem Version string such as "10.0.22631"; parts that are missing or don't parse are 0.
    /// </summary>
    public static OperatingSystem FromWmi(string? caption, string? version)
    {
        var parts = (version ?? "").Split('.');
        int Part(int i) => i < parts.Length && int.TryParse(parts[i], out var v) ? v : 0;
        return new OperatingSystem(caption ?? "", Part(0), Part(1), Part(2));
    }
}
