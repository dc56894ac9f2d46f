namespace Google.Play.Games.ReleaseInfo;

/// <summary>
/// How the running program relates to an installation made by the installer.
/// </summary>
public enum InstallerRelation
{
    /// <summary>The program does not run from an installation.</summary>
    NotInstalled,

    /// <summary>The program runs from the "current" folder of a side-by-side (SxSU) installation.</summary>
    InSxsuMode,

    /// <summary>The program runs from a portable installer.</summary>
    PortableInstaller,
}
