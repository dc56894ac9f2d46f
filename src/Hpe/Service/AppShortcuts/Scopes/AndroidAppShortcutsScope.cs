/*
 * Builds shortcut details for one Android app package, using the app library state across all
 * Android game libraries. AppSelector scans those libraries for an installed copy of PackageName
 * and reduces it to a small record holding a title and an icon path. GetAppShortcutDetails turns
 * that record into a ShortcutDetails with a display name, file path, icon and launch target. The
 * shared base is given Platform.Android and the injected IO and settings helpers.
 */
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppShortcuts.Strategies;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Utils;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.ShellUtils;
using System.Collections.Generic;
using System.IO;

namespace Google.Hpe.Service.AppShortcuts.Scopes
{
    internal class AndroidAppShortcutsScope : AppShortcutsScope<
        AndroidAppShortcutsScope.AppShortcutRawData, AppLibraryModuleState>
    {
        private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;

        public AndroidAppShortcutsScope(
            MutableProtoObservable<global::Google.Hpe.Service.AppShortcuts.AppShortcuts> splitObservable,
            IAsyncObservable<AppLibraryModuleState> appLibraryStateObservable,
            IReadOnlyList<ShortcutStrategy> shortcutStrategies,
            IIoOperations ioOperations,
            IUserSettingsController userSettingsController,
            AndroidGameLibraryUtils androidGameLibraryUtils,
            bool isStateRestore) :
            base(splitObservable, appLibraryStateObservable, shortcutStrategies, ioOperations, userSettingsController,
                Platform.Android, isStateRestore)
        {
            _androidGameLibraryUtils = Require.NotNull(androidGameLibraryUtils);
        }

        /// <summary>
        /// Returns null when no library has the package installed. Otherwise it takes the first
        /// non-empty title and the first icon path that exists on disk, which may come from
        /// different libraries, and stops once it has both.
        /// </summary>
        protected override AppShortcutRawData AppSelector(AppLibraryModuleState appLibraryState)
        {
            bool isInstalled = false;
            string metadataTitle = null;
            string iconPathName = null;
            foreach (AndroidGameLibraryState androidGameLibraryState in appLibraryState.AndroidGameLibraries.Values)
            {
                if (androidGameLibraryState.AndroidGames.TryGetValue(PackageName, out SingleApp app) &&
                    app.IsInstalled())
                {
                    isInstalled = true;
                    if (string.IsNullOrEmpty(metadataTitle))
                    {
                        metadataTitle = app.GameMetadata?.Title;
                    }
                    if (string.IsNullOrEmpty(iconPathName))
                    {
                        string candidateIconPathName = _androidGameLibraryUtils.GetShortcutIconFilePath(
                            PackageName, androidGameLibraryState.LibraryId);
                        // Only an icon file that exists is kept, so a library with no icon file
                        // lets a later library supply one.
                        if (IoOperations.FileExists(candidateIconPathName))
                        {
                            iconPathName = candidateIconPathName;
                        }
                    }

                    if (!string.IsNullOrEmpty(metadataTitle) && !string.IsNullOrEmpty(iconPathName))
                    {
                        break;
                    }
                }
            }

            if (!isInstalled)
            {
                return null;
            }

            return new AppShortcutRawData
            {
                MetadataTitle = metadataTitle,
                IconPathName = iconPathName
            };
        }

        protected override ShortcutDetails GetAppShortcutDetails(AppShortcutRawData app, string shortcutPath,
            AppShortcutType shortcutType)
        {
            // A null metadata title falls back to the current state's title. An empty metadata
            // title is kept as "" and is then replaced by the package name below.
            string displayName = app.MetadataTitle ?? GetCurrentState().Title;
            if (displayName == "")
            {
                // use package name as fallback to avoid empty shortcut names
                displayName = PackageName;
            }

            string shortcutFileName = GetShortcutFileName(displayName);
            string iconPathName = app.IconPathName;
            // Missing icon fallback.
            if (string.IsNullOrEmpty(iconPathName))
            {
                // With IconIndex 0, the shortcut shows the first icon in the running assembly's
                // file.
                iconPathName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            }
            return new ShortcutDetails
            {
                Description = GetShortcutDescription(displayName),
                PathName = Path.Combine(shortcutPath, shortcutFileName),
                IconIndex = 0,
                IconPathName = iconPathName,
                Target = GetLaunchLink(shortcutType)
            };
        }

        protected override bool ShouldProcessAppChange(AppShortcutRawData pre, AppShortcutRawData cur)
        {
            // Always true, since Android icons can also change
            return true;
        }

        /// <summary>
        /// Either property may be null when no library supplied that value.
        /// </summary>
        internal record AppShortcutRawData
        {
            public string MetadataTitle { get; init; }

            public string IconPathName { get; init; }
        }
    }
}
