namespace Google.Hpe.Service.Launch;

/// <summary>
/// The parts of an uninstall that an exit runs.
/// </summary>
[Flags]
public enum UninstallStages
{
    None = 0,

    /// <summary>The installer asked for the uninstall.</summary>
    Installer = 1,

    /// <summary>The program's main flow keeps running until the uninstall reaches it.</summary>
    RunningMainFlow = 2,

    /// <summary>The uninstall runs.</summary>
    RunningUninstall = 4,

    /// <summary>The installed packages are uninstalled.</summary>
    UninstallPackages = 8,
}
