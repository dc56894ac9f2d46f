/*
 * Fits the shortcut scope to PC games on the Windows platform. It selects this package's entry
 * from the library's PC games only while it is installed and builds each shortcut's details from
 * the installed game. It reprocesses only when the installed game record changes.
 */
using System.Collections.Generic;
using System.IO;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppShortcuts.Strategies;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.ShellUtils;

namespace Google.Hpe.Service.AppShortcuts.Scopes;

internal class PcAppShortcutsScope :
    AppShortcutsScope<PcApp, AppLibraryModuleState>
{
    public PcAppShortcutsScope(MutableProtoObservable<AppShortcuts> splitObservable,
                                IAsyncObservable<AppLibraryModuleState> appLibraryStateObservable,
                                IReadOnlyList<ShortcutStrategy> shortcutStrategies,
                                IIoOperations ioOperations,
                                IUserSettingsController userSettingsController,
                                bool isStateRestore)
        : base(splitObservable, appLibraryStateObservable, shortcutStrategies, ioOperations, userSettingsController, Platform.Windows, isStateRestore)
    {
    }

    /// <summary>
    /// Null when the package is missing from PcGames or present but not installed.
    /// </summary>
    protected override PcApp? AppSelector(AppLibraryModuleState appLibraryState) =>
        appLibraryState.PcGames.TryGetValue(PackageName, out var pcApp) && pcApp.IsInstalled() ? pcApp : null;

    protected override ShortcutDetails GetAppShortcutDetails(PcApp app,
                                                             string shortcutPath,
                                                             AppShortcutType shortcutType)
    {
        // Without InstalledGame the title falls back to the stored state title, which a client
        // request may have set.
        var appTitle = app.InstalledGame?.Title ?? GetCurrentState().Title;
        var fileName = GetShortcutFileName(appTitle);

        // IconPathName stays null when there is no InstalledGame.
        var newShortcutDetails = new ShortcutDetails
        {
            Description = GetShortcutDescription(appTitle),
            PathName = Path.Combine(shortcutPath, fileName),
            IconIndex = 0, // First icon since a .lnk file has a single icon
            IconPathName = app.InstalledGame?.PlayExeLocation,
            Target = GetLaunchLink(shortcutType)
        };
        return newShortcutDetails;
    }

    /// <summary>
    /// With no previous app and an installed current one this is true; when the current app has no
    /// InstalledGame, or it equals the previous one, it is false.
    /// </summary>
    protected override bool ShouldProcessAppChange(PcApp? previousApp, PcApp? currentApp) =>
        // May trigger a shortcut update if the installed game itself changes (e.g., title).
        currentApp?.InstalledGame is not null &&
        !Equals(currentApp.InstalledGame, previousApp?.InstalledGame);
}
