using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API;

/// <summary>
/// The event codes recorded by each part of the service, grouped by that part.
/// </summary>
public static class RecorderCodes
{
    /// <summary>Events of app sessions.</summary>
    public static class Session
    {
        /// <summary>The mouse input mode was set from the tray icon menu.</summary>
        public const BattlestarEventCode MouseInputModeSetFromMenu = BattlestarEventCode.MouseInputModeSetFromMenu;

        /// <summary>The display ratio was set from the tray icon menu.</summary>
        public const BattlestarEventCode DisplayRatioSetFromMenu = BattlestarEventCode.DisplayRatioSetFromMenu;
    }
}
