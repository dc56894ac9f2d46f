using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.OmahaInteg;

namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// The program's self-update through Omaha: update checks, updates to an offered version, and the
/// auto-update setting. Each command streams its progress frames; the last one carries the exit
/// code.
/// </summary>
public interface IOmahaUpdateService
{
    /// <summary>Checks whether a newer version of <paramref name="variant"/> is offered.</summary>
    IAsyncEnumerable<OmahaUpdateState> CheckForUpdateAsync(InstallVariant variant, CancellationToken cancellationToken);

    /// <summary>Downloads and installs <paramref name="version"/> of <paramref name="variant"/>.</summary>
    IAsyncEnumerable<OmahaUpdateState> UpdateAsync(string version, InstallVariant variant, CancellationToken cancellationToken);

    /// <summary>Follows an update of <paramref name="variant"/> already under way; yields nothing when there is none.</summary>
    IAsyncEnumerable<OmahaUpdateState> ObserveExistingUpdateAsync(InstallVariant variant, CancellationToken cancellationToken);

    /// <summary>Turns automatic updates on or off; returns the exit code.</summary>
    Task<int> EnableAutoUpdateAsync(bool enabled, CancellationToken cancellationToken);
}
