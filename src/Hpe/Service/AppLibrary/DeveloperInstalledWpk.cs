using Google.Play.Pcnative.Packaging.Format.Protos;
using System.IO;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// This class does not have any behavior and only encapsulates its fields. Internal data
    /// class for holding information about a developer installed Windows WPK.
    /// </summary>
    internal readonly struct DeveloperInstalledWpk
    {
        /// <summary>
        /// Immutable holder; all three values are checked non-null at construction.
        /// </summary>
        public InstallerDownloadConfig InstallerDownloadConfig { get; }
        public PackageConfig PackageConfig { get; }
        /// <summary>
        /// Only the file reference is kept; the constructor does not check that the file exists.
        /// </summary>
        public FileInfo InstallerFileInfo { get; }
        /// <summary>
        /// A default-constructed instance bypasses these checks and holds nulls in every property.
        /// </summary>
        public DeveloperInstalledWpk(
            InstallerDownloadConfig installerDownloadConfig, PackageConfig packageConfig, FileInfo installerFileInfo)
        {
            InstallerDownloadConfig = Require.NotNull(installerDownloadConfig);
            PackageConfig = Require.NotNull(packageConfig);
            InstallerFileInfo = Require.NotNull(installerFileInfo);
        }
    }
}
