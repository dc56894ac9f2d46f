using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Signals.V1;
using Google.Hpe.Service.V1;
using Google.Hpe.Service.KiwiEmulator.Vm;
using EndpointType = Google.Hpe.Service.Security.Signals.SignalsServerCpp.EndpointType;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Security.Signals;

/// <summary>
/// Handles all signals for emulator.
/// </summary>
public interface ISignalsIpcModule
{
    /// <summary>
    /// Collect signals for Emulator only.
    /// This method can be called from anywhere in the service and we will dispatch back to the main thread to
    /// handle the actual collection of the signals.
    /// </summary>
    /// <remarks>The [Version][Nonce] for security_utils.</remarks>
    public Task<SignalCollectionResult> CollectSignalsAsync(
        string nonce,
        RequestType requestType,
        SignalsContext context = default,
        System.Threading.CancellationToken cancellationToken = default);
}
