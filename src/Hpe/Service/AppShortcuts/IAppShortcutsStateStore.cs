/*
 * Loads, persists and clears the stored app shortcut module state.
 */
namespace Google.Hpe.Service.AppShortcuts;

public interface IAppShortcutsStateStore
{
    AppShortcutsModuleState LoadInitialState();
    void PersistState(AppShortcutsModuleState state);
    void ClearAllStates();
}
