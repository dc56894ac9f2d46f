using Google.Hpe.Service.UserSettings;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.ShellUtils;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.AppShortcuts.Strategies
{
    /// <summary>
    /// Represents the 'Start Menu Shortcut' strategy
    /// </summary>
    class StartMenuShortcutStrategy : ShortcutStrategy
    {
        public override AppShortcutType AppShortcutType => AppShortcutType.StartMenu;
        public StartMenuShortcutStrategy(IShortcutUtil shortcutUtil,
                                         IRecorderLogger recorderLogger,
                                         IIoOperations ioOperations)
            : base(shortcutUtil,
                   recorderLogger,
                   ioOperations)
        {
            // no other initialization required
        }

        /// <summary>
        /// Get the pref for the shortcut strategy to check chose state
        /// </summary>
        protected override DesktopShortcutPreference GetGameShortcutPreference(IUserSettingsController userSettingsController)
        {
            // The user settings are never read here, so the start-menu shortcut is wanted whatever
            // the user's desktop shortcut choice is.
            return DesktopShortcutPreference.ShouldAddStartMenuShortcut;
        }

        /// <summary>
        /// This strategy shouldn't remove a shortcut if the file is missing. Instead, it should re-create 
        /// the shortcut
        /// So if we hit this state event, convert the intent to a 'needed' state event,
        /// Otherwise, delegate to the base method.
        /// </summary>
        protected override ShortcutState CreatedStateEventHandler(ShortcutEvent shortcutEvent)
        {
            switch(shortcutEvent)
            {
                // Unlike the desktop strategy, a missing file while Created moves back to Needed,
                // so the shortcut is made again even after the user deleted it.
                case ShortcutEvent.ShortcutNotPresent:
                    // re-create the shortcut as it has been deleted
                    return ShortcutState.Needed;
                default:
                    // Only the not-present case differs from the base transitions; all other
                    // events behave as for any strategy.
                    return base.CreatedStateEventHandler(shortcutEvent);
            }
        }
    }
}
