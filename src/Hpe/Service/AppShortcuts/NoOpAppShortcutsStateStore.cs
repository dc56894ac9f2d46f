namespace Google.Hpe.Service.AppShortcuts
{
    /// <summary>
    /// Implementation of <see cref="IAppShortcutsStateStore"/> that is no-op, i.e
    /// it does not persist state at all.
    /// </summary>
    public class NoOpAppShortcutsStateStore : IAppShortcutsStateStore
    {
        /// <summary>
        /// Load the initial state from the local state store.
        /// </summary>
        public AppShortcutsModuleState LoadInitialState()
        {
            // A fresh object on every call, so callers may change it freely. Nothing persists
            // across restarts.
            return new AppShortcutsModuleState();
        }

        /// <summary>
        /// Store the state in the local state store.
        /// </summary>
        public void PersistState(AppShortcutsModuleState state)
        {
        }

        /// <summary>
        /// Clears module state for all users.
        /// </summary>
        public void ClearAllStates()
        {
        }
    }
}
