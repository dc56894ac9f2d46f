using System;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Signals.V1;

namespace Google.Hpe.Service.Security.Signals;

/// <summary>
/// Test-only interface for testing the signals module outside of the SignalsLoggingListener context.
/// </summary>
public interface ISignalsIpcModuleTestInterface : ISignalsIpcModule
{
    /// <summary>
    /// Executes a program with the given request type.
    /// This method is the same as StartListeningAsync with its context without calling the Guest to get the result.
    /// </summary>
    public Task<ChallengeResponseWithStatus> ExecuteChallengeProgramAsync(
        RequestType requestType,
        Component component,
        SecurityChallenge challenge,
        System.Threading.CancellationToken cancellationToken,
        SignalsContext context);

    /// <summary>
    /// Event raised when a signal collection was completed.
    /// Used for testing the signal collection flow since CollectSignals is async and the caller doesn't wait for the process to complete.
    /// </summary>
    event EventHandler<ReportSignalsResponseArgs> SignalCollectionCompletedForTest;
}
