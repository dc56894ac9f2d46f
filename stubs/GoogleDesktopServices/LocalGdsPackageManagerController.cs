// Stand-in for the package manager of Google Desktop Services, a separate host program that keeps
// the record of installed PC games and their install referrers and reports them; it can't be had
// here. The stand-in keeps that record in this process only (nothing is reported anywhere).
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.GoogleDesktopServices.Apps;

/// <summary>
/// An <see cref="IGdsPackageManagerController"/> that keeps the installed packages in memory.
/// </summary>
public class LocalGdsPackageManagerController : IGdsPackageManagerController
{
    private readonly ConcurrentDictionary<string, string> _installReferrers = new();

    public Task RecordInstallAsync(string packageName, string installReferrer)
    {
        _installReferrers[packageName] = installReferrer ?? "";
        return Task.CompletedTask;
    }

    public Task RecordUninstallAsync(string packageName)
    {
        _installReferrers.TryRemove(packageName, out _);
        return Task.CompletedTask;
    }
}
