using Google.Hpe.Service.UserSettings;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Google.Play.Games.ShellUtils;

namespace Google.Hpe.Service.AppShortcuts.Strategies
{
    /// <summary>
    /// Represents the 'Desktop Shortcut' strategy
    /// </summary>
    class DesktopShortcutStrategy : ShortcutStrategy
    {
        public override AppShortcutType AppShortcutType => AppShortcutType.Desktop;
        public DesktopShortcutStrategy(IShortcutUtil shortcutUtil, 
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
            // The user's own setting decides whether a desktop shortcut is wanted, unlike the
            // start-menu strategy, which ignores it.
            return userSettingsController.DesktopShortcutPreference;
        }

        /// <summary>
        /// This strategy shouldn't create a shortcut if the file isn't present
        /// So if we hit this state event, convert the intent to a 'desired' state event,
        /// Otherwise, delegate to the base method.
        /// </summary>
        protected override ShortcutState CreatedStateEventHandler(ShortcutEvent shortcutEvent)
        {
            switch(shortcutEvent)
            {
                // A missing file while Created is taken as the user deleting it, so the state
                // drops back to Desired instead of Needed and the shortcut is not re-created.
                case ShortcutEvent.ShortcutNotPresent:
                    // don't create the shortcut
                    return ShortcutState.Desired;
                default:
                    // Every other event follows the shared base transitions.
                    return base.CreatedStateEventHandler(shortcutEvent);
            }
        }
    }
}
