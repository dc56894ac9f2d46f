/*
 * Maintains app shortcuts for PMI PC games. It searches every game library for the game whose
 * package name matches and whose install is complete. From that game it builds shortcut details:
 * display name, description, icon file and launch link. Changes are processed only when the
 * current game has finished installing and differs from the previous one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Hpe.Service.AppShortcuts.Strategies;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Hpe.Utils;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.ShellUtils;
using Google.Hpe.Service.UserSettings;

namespace Google.Hpe.Service.AppShortcuts.Scopes
{
    /// <inheritdoc />
    /// <summary>
    /// Provides a scoping structure which initializes and manages App Shortcuts for PMI games.
    /// </summary>
    internal class PmiAppShortcutsScope : AppShortcutsScope<
        PcGameState, 
        PcGameLibraryModuleState>
    {
        /// <summary>
        /// Supplies the icon file path for a package name; it is used for every shortcut this scope
        /// builds.
        /// </summary>
        private readonly IPmiGameIconManager _pmiGameIconManager;

        /// <summary>
        /// Passes Platform.Pmi to the base class, so every shortcut from this scope belongs to the
        /// PMI platform.
        /// </summary>
        public PmiAppShortcutsScope(
            MutableProtoObservable<AppShortcuts> splitObservable,
            IAsyncObservable<PcGameLibraryModuleState> pcGameLibraryStateObservable,
            IReadOnlyList<ShortcutStrategy> shortcutStrategies,
            IIoOperations ioOperations,
            IUserSettingsController userSettingsController,
            IPmiGameIconManager pmiGameIconManager,
            bool isStateRestore) :
            base(
                splitObservable, pcGameLibraryStateObservable, shortcutStrategies, ioOperations, userSettingsController, 
                Platform.Pmi, isStateRestore)
        {
            _pmiGameIconManager = pmiGameIconManager;
        }

        /// <inheritdoc />
        protected override PcGameState AppSelector(PcGameLibraryModuleState appLibraryState) =>
            appLibraryState.PcGameLibraries.Values
                .SelectMany(library => library.PcGames.Values)
                .FirstOrDefault(game => game.PackageName == PackageName && game.IsInstallComplete);

        /// <inheritdoc />
        protected override ShortcutDetails GetAppShortcutDetails(PcGameState app, string shortcutPath,
            AppShortcutType shortcutType)
        {
            // Falls back to the current state's Title when the game has no metadata or its
            // metadata has no title.
            var appName = app.GameMetadata?.Title ?? GetCurrentState().Title;
            var shortcutName = GetShortcutFileName(appName);
            // Prefers the installed launcher path and falls back to the finished install session's
            // package properties; the value may be null and feeds only the log line below.
            var launcherPath = app.Installed?.LauncherPath ?? app.InstallSession?.Finished?.PackageProperties?.LauncherPath;

            Log.Info($"Creating shortcut for '{appName}' at '{shortcutPath}' with launcher '{launcherPath}'");

            // PathName joins the target folder with the generated file name, IconIndex 0 selects
            // the first icon in the icon file, and Target comes from GetLaunchLink for the
            // requested shortcut type.
            var shortcutDetails = new ShortcutDetails()
            {
                Description = GetShortcutDescription(appName),
                PathName = Path.Combine(shortcutPath, shortcutName),
                IconIndex = 0,
                IconPathName = _pmiGameIconManager.GetAppIconFilePath(app.PackageName),
                Target = GetLaunchLink(shortcutType)
            };
            
            Log.Info($"Created shortcut details: {shortcutDetails}");
            
            return shortcutDetails;
        }

        /// <inheritdoc />
        protected override bool ShouldProcessAppChange(PcGameState previousApp, PcGameState currentApp) =>
            currentApp?.IsInstallComplete == true && !Equals(currentApp, previousApp);
    }
}
