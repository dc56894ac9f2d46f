/*
 * Publishes shortcut module state, lends a scoped shortcuts controller, and returns the set of
 * packages with created desktop shortcuts.
 */
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;
using System.Collections.Generic;

namespace Google.Hpe.Service.AppShortcuts;

public interface IAppShortcutsModule
{
    IStateObservable<AppShortcutsModuleState> ObservableAppShortcutsModuleState { get; }
    Scoped<IAppShortcutsController> GetController();

    ISet<string> GetPackagesWithCreatedDesktopShortcuts();
}
