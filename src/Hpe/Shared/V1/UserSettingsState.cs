using System;
using System.Collections.Generic;
using System.Linq;

namespace Google.Hpe.Shared.V1
{
    /// <summary>
    /// The user's settings: the defaults a new user starts from and the lookup of one game's settings.
    /// </summary>
    public sealed partial class UserSettingsState
    {
        /// <summary>
        /// The settings of a user who has changed nothing: the service and the games update
        /// themselves, shortcuts are created, and usage and diagnostics reporting stays off until
        /// the user turns it on.
        /// </summary>
        public static UserSettingsState CreateDefault() => new()
        {
            BattlestarAutoUpdateEnabled = true,
            GameAutoUpdateEnabled = true,
            UsageDiagnosticsReportingEnabled = false,
            DesktopShortcutPreference = DesktopShortcutPreference.Create,
            GameSettingInfo = new GameSettingInfo(),
        };

        /// <summary>
        /// The settings of every game; empty while no game has any.
        /// </summary>
        public IList<GameSetting> GameSettings =>
            (IList<GameSetting>?)GameSettingInfo?.GameSettings ?? Array.Empty<GameSetting>();

        /// <summary>
        /// The settings of the game <paramref name="packageName"/>, or null when it has none.
        /// </summary>
        public GameSetting? GetGameSetting(string packageName) =>
            GameSettings.FirstOrDefault(setting => setting.PackageName == packageName);
    }
}
