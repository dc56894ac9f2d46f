namespace Google.Hpe.HardwareInfo;

/// <summary>
/// How the Windows page file is set up.
/// </summary>
/// <param name="IsAutomaticManagedPageFile">Whether Windows manages the page file size on its own
/// (Win32_ComputerSystem.AutomaticManagedPagefile).</param>
public sealed record PageFileState(bool IsAutomaticManagedPageFile);
