namespace Google.Play.Games.Metrics;

/// <summary>
/// Where the installer put the program.
/// </summary>
public enum BattlestarInstallerFolderType
{
    /// <summary>Not a side-by-side installation, so there is no install folder to tell.</summary>
    Unset,

    /// <summary>The default Program Files location.</summary>
    Default,

    /// <summary>A custom location under Program Files.</summary>
    ProgramFilesDir,

    /// <summary>A per-user location in the user's app data.</summary>
    UserAppDataDir,
}
