using System.Threading.Tasks;

namespace Google.Play.Games.Service.GoogleDesktopServices.Apps
{
    /// <summary>
    /// The package manager of Google Desktop Services, which is told of the PC games this program
    /// installs and uninstalls (with the install referrer, for its reporting).
    /// </summary>
    public interface IGdsPackageManagerController
    {
        /// <summary>Records that <paramref name="packageName"/> was installed, with its referrer (may be empty).</summary>
        Task RecordInstallAsync(string packageName, string installReferrer);

        /// <summary>Records that <paramref name="packageName"/> was uninstalled.</summary>
        Task RecordUninstallAsync(string packageName);
    }
}
