using System;
using System.IO;
using Google.Hpe.Service.AppLibrary;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
    /// <summary>
    /// Keeps the icons of package-manager PC games in a "pmi" folder of the local image cache,
    /// one shortcut icon file per package, named like the Android games' cached icons.
    /// </summary>
    public class PmiGameIconManager : IPmiGameIconManager
    {
        private readonly Lazy<string> _iconsPath;

        public PmiGameIconManager(IBattlestarEnvironment battlestarEnvironment)
        {
            // Deferred so the local app data directory is only read on first use.
            _iconsPath = new Lazy<string>(
                () => Path.Combine(battlestarEnvironment.LocalAppDataDir, "image_cache", "pmi"));
        }

        /// <inheritdoc />
        public string GetAppIconFilePath(string packageName)
        {
            // A package name must not form or escape a directory.
            if (string.IsNullOrEmpty(packageName) || packageName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException($"Invalid package name for icon path: '{packageName}'", nameof(packageName));
            }

            return Path.Combine(_iconsPath.Value, $"{packageName}.{MetadataImageType.ShortcutIcon.FileName}");
        }
    }
}
