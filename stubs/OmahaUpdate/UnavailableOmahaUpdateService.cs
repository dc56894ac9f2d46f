// Stand-in for the Omaha updater, the separate host program (with its update server) that checks for,
// downloads and installs new versions of this program and of its emulator variant; it can't be had
// here. Every command ends as a command of an unreachable updater does: one Error frame with the
// exit code OmahaExitCodes.NetworkError, which the self-update controller and the emulator
// installer report as a failed check or install. No update is ever under way.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.OmahaInteg;

namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// An <see cref="IOmahaUpdateService"/> whose updater can't be reached.
/// </summary>
public sealed class UnavailableOmahaUpdateService : IOmahaUpdateService
{
    private const string UnavailableMessage = "The updater is not available.";

    public IAsyncEnumerable<OmahaUpdateState> CheckForUpdateAsync(InstallVariant variant,
        CancellationToken cancellationToken) => FailAsync(cancellationToken);

    public IAsyncEnumerable<OmahaUpdateState> UpdateAsync(string version, InstallVariant variant,
        CancellationToken cancellationToken) => FailAsync(cancellationToken);

    public async IAsyncEnumerable<OmahaUpdateState> ObserveExistingUpdateAsync(InstallVariant variant,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Task.CompletedTask;
        yield break;
    }

    public Task<int> EnableAutoUpdateAsync(bool enabled, CancellationToken cancellationToken) =>
        Task.FromResult(OmahaExitCodes.NetworkError);

    private static async IAsyncEnumerable<OmahaUpdateState> FailAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Task.CompletedTask;
        yield return new OmahaUpdateState
        {
            UpdateStatus = OmahaUpdateStatus.Error,
            CommandStatus = OmahaAppCommandStatus.Completed,
            CompletionMessage = UnavailableMessage,
            RelevantExitCode = OmahaExitCodes.NetworkError,
        };
    }
}
