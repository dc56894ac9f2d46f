using System;
using System.Diagnostics.CodeAnalysis;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Security;
using Google.Hpe.Service.V1;
using Google.Hpe.Service.KiwiEmulator.Vm;

namespace Google.Hpe.Service.Security.Signals;
using Scoping.BssStages;

/// <summary>
/// Handles all signals for Android.
/// </summary>
/// <remarks>
/// ISignalsRuntimeModule lives beyond the Visible phase.
/// </remarks>
public interface ISignalsRuntimeModule
{
    /// <summary>
    /// Main entry point for gathering the signals.
    /// </summary>
    /// <param name="challenge">The security challenge sent by Google Play Services.</param>
    public void BeginGatherSignals(SecurityChallenge challenge);

    /// <summary>
    /// Event raised when a security signal is issued.
    /// </summary>
    event EventHandler<SecuritySignalArgs>? SecuritySignalReceived;
}
