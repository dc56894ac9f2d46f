using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Security.Signals;
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping.BssStages;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Security.DroidGuard;

/// <summary>
/// Test interface for the DroidGuard module.
/// </summary>
public interface IDroidGuardModuleTestInterface : IDroidGuardModule
{
    /// <summary>
    /// Waits for a DroidGuard request and handles it.
    /// </summary>
    /// <param name="connection">The connection to the WnD client.</param>
    /// <param name="ct">A cancellation token to stop the call.</param>
    public Task WaitForDroidGuardRequestAsync(IPhenotypeFlagsController flagsController,
        IDroidGuardCommController.IDroidGuardConnection connection,
        CancellationToken ct);

    /// <summary>
    /// Requests a DroidGuard attestation file for the given bunch.
    /// </summary>
    /// <param name="nonce">The nonce provided by the caller.</param>
    /// <param name="userId">The user id of the current user to get the attestation file for.</param>
    public Task<DroidGuardResultOrError> HandleDroidGuardRequestAsync(string nonce,
        int userId = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Called when a droidguard request is received.
    /// </summary>
    public event EventHandler DroidGuardRequestReceivedForTest;
}
