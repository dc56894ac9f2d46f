namespace Google.Hpe.Service.UserSettings;

using System.Collections.Generic;
using Google.Hpe.Shared.V1;

/// <summary>
/// Provides the current status and handling of the user's settings
/// </summary>
public interface IUserSettingsController
{
    /// <summary>
    /// Gets whether Battlestar automatic updates are enabled
    /// </summary>
    bool BattlestarAutoUpdateEnabled { get; }

    /// <summary>
    /// Gets whether usage and diagnostics aggregate metrics upload is enabled.
    /// </summary>
    bool UsageDiagnosticsReportingEnabled { get; }

    /// <summary>
    /// Gets whether auto updating is allowed for games.
    /// </summary>
    bool GameAutoUpdateEnabled { get; }

    /// <summary>
    /// Gets whether any game session has been launched successfully
    /// </summary>
    bool HasGameSessionLaunchedSuccessfully { get; }

    /// <summary>
    /// Gets an observable state of list of game settings
    /// </summary>
    IList<GameSetting> GameSettings { get; }

    /// <summary>
    /// Gets an observable list of user profile information
    /// </summary>
    GameSettingInfo GameSettingInfo { get; }

    /// <summary>
    /// Gets an observable list of desktop shortcut preference information
    /// </summary>
    DesktopShortcutPreference DesktopShortcutPreference { get; }

    /// <summary>
    /// Returns GameSetting corresponding to provided <paramref name="packageName"/>.
    /// </summary>
    /// <param name="packageName">The package name of the game.</param>
    /// <returns>GameSetting instance</returns>
    GameSetting GetGameSetting(string packageName);

    /// <summary>
    /// Processes the change user settings request that is sent from the JS layer and calls the Game Settings
    /// Syncing Callback if all of the features have been updated.
    /// Resolves both the debug/prod flags in the JS layer and the substate updates
    /// </summary>
    /// <param name="request">The request to process</param>
    void ProcessChangeUserSettingsRequest(ChangeUserSettingsRequest request);
}
