/*
 * Builds file paths for cached game images under an image_cache folder in the local app data
 * directory, and holds the system package allow lists and pulse and wait durations. Each public
 * image getter calls one private builder, which checks the package name and then picks the folder.
 * Images for a null library id or the system user's library sit directly in the cache folder. Any
 * other library gets a subfolder named by the id's explicit string.
 */
using Google.Play.Games.Service.BattlestarEnvironment.API;
using System;
using System.Collections.Generic;
using System.IO;

namespace Google.Hpe.Service.AppLibrary
{
    public class AndroidGameLibraryUtils
    {
        /// <summary>
        /// Lazy, so the environment's LocalAppDataDir is first read when a path is first built, not
        /// during construction.
        /// </summary>
        private readonly Lazy<string> _appImagesCachePath;

        public readonly TimeSpan DefaultPulseDelay = TimeSpan.FromMinutes(5);
        public readonly TimeSpan HealthyPulseDelay = TimeSpan.FromMinutes(5);
        public readonly TimeSpan TimeToWaitToReportFailedInstall = TimeSpan.FromSeconds(15);
        private const string PhoneskyPackage = "com.android.vending";

        /// <summary>
        /// Launchable system packages; the constructor also copies each of them into
        /// SystemAppAllowList.
        /// </summary>
        public readonly ISet<string> LaunchableSystemAppAllowList = new HashSet<string>
        {
            "com.android.permissioncontroller",
            "com.android.settings"
        };

        public readonly ISet<string> SystemAppAllowList = new HashSet<string>
        {
            PhoneskyPackage,
            "com.google.android.gms",
            "com.google.android.apps.play.battlestar.playclientservice",
            "com.google.android.play.games",
            "com.google.android.webview",
            PhoneskyPackage,
            "com.google.android.trichromelibrary",
        };

        public AndroidGameLibraryUtils(IBattlestarEnvironment battlestarEnvironment)
        {
            _appImagesCachePath = new Lazy<string>(() => Path.Combine(battlestarEnvironment.LocalAppDataDir, "image_cache"));

            // After this, SystemAppAllowList covers every launchable entry too, so callers can
            // test only that set for any allowed system package.
            SystemAppAllowList.UnionWith(LaunchableSystemAppAllowList);
        }

        public string GetBackgroundImageFilePath(string packageName, AppLibraryId appLibraryId)
        {
            return GetGameMetadataImageFilePath(packageName, appLibraryId, MetadataImageType.Background);
        }

        public string GetAppIconFilePath(string packageName, AppLibraryId appLibraryId = null)
        {
            return GetGameMetadataImageFilePath(packageName, appLibraryId, MetadataImageType.AppIcon);
        }

        public string GetShortcutIconFilePath(string packageName, AppLibraryId appLibraryId)
        {
            return GetGameMetadataImageFilePath(packageName, appLibraryId, MetadataImageType.ShortcutIcon);
        }

        public string GetLogoFilePath(string packageName, AppLibraryId appLibraryId)
        {
            return GetGameMetadataImageFilePath(packageName, appLibraryId, MetadataImageType.Logo);
        }

        /// <summary>
        /// This is a lazy iterator, so no path is built and no invalid package name throws until
        /// the caller enumerates the result.
        /// </summary>
        public IEnumerable<string> GetCachedImagePaths(string packageName, AppLibraryId appLibraryId)
        {
            yield return GetBackgroundImageFilePath(packageName, appLibraryId);
            yield return GetAppIconFilePath(packageName, appLibraryId);
            yield return GetShortcutIconFilePath(packageName, appLibraryId);
            yield return GetLogoFilePath(packageName, appLibraryId);
        }

        /// <summary>
        /// For example, a null id returns the cache root, while a non-system id returns
        /// root/&lt;id.AsExplicitString()&gt;.
        /// </summary>
        public string GetAppImagesCachePath(AppLibraryId appLibraryId)
        {
            if (appLibraryId == null || AppLibraryModuleState.SysUserLibraryId.Equals(appLibraryId))
            {
                return AppImagesCachePath;
            }

            return Path.Combine(AppImagesCachePath, appLibraryId.AsExplicitString());
        }

        private string GetGameMetadataImageFilePath(string packageName, AppLibraryId appLibraryId, MetadataImageType type)
        {
            // Rejects null and any character invalid in a file name, directory separators
            // included, so the package name stays one path segment.
            if (packageName == null || packageName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException($"Invalid package name for image path: '{packageName}'", nameof(packageName));
            }

            if (appLibraryId == null || AppLibraryModuleState.SysUserLibraryId.Equals(appLibraryId))
            {
                return Path.Combine(AppImagesCachePath, $"{packageName}.{type.FileName}");
            }

            // File names are "<packageName>.<type.FileName>", placed inside the library's own
            // subfolder.
            return Path.Combine(AppImagesCachePath, appLibraryId.AsExplicitString(), $"{packageName}.{type.FileName}");
        }

        private string AppImagesCachePath => _appImagesCachePath.Value;
    }
}
