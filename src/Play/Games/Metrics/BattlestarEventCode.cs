namespace Google.Play.Games.Metrics;

/// <summary>
/// Codes of the events the service records.
/// </summary>
public enum BattlestarEventCode
{
    /// <summary>No event.</summary>
    Unknown = 0,

    /// <summary>A primary instance started for a launch that is not a background launch.</summary>
    Service_FirstLaunch = 1,

    /// <summary>The service exits; the descriptor is the exit code.</summary>
    Service_Exit = 2,

    /// <summary>The app finished starting; descriptor: the stage reached, metric: ms since start.</summary>
    BattlestarStartup = 3,

    /// <summary>A program stage was entered; descriptor: the stage, metric: ms of delay.</summary>
    BssStageTransition = 4,

    /// <summary>The eager services of a stage start; descriptor: the stage, metric: ms of delay.</summary>
    EagerServicesStarted = 5,

    /// <summary>The eager services of a stage started; descriptor: the stage, metric: ms spent.</summary>
    EagerServicesCompleted = 6,

    /// <summary>An eager service of a stage failed; descriptor: the stage, metric: ms spent.</summary>
    EagerServicesFatalError = 7,

    /// <summary>The user app data folder is about to be checked.</summary>
    LaunchAppDataFolderCheckAttempt = 8,

    /// <summary>The user app data folder check passed.</summary>
    LaunchAppDataFolderCheckSuccess = 9,

    /// <summary>The user app data folder could not be accessed.</summary>
    LaunchAppDataFolderCheckNoAccess = 10,

    /// <summary>The volume of the user app data folder has no sparse file support.</summary>
    LaunchAppDataFolderCheckNoSparseSupport = 11,

    /// <summary>The service was uninstalled.</summary>
    ServiceUninstalled = 12,

    /// <summary>The applicator applied a new version.</summary>
    BattlestarUpdateApplySuccess = 13,

    /// <summary>The applicator failed to apply a new version; the descriptor is its exit code.</summary>
    BattlestarUpdateApplyFailure = 14,

    /// <summary>A key or an encrypted blob could not be decrypted; the descriptor says which data.</summary>
    DecryptionErrorCrypto = 15,

    /// <summary>A key could not be protected or saved; the descriptor says which data.</summary>
    EncryptionErrorCrypto = 16,
}
