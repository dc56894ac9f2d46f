namespace Google.Hpe.Service.SystemSettings;

using System;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Service.RuntimeSettings;
using Google.Play.Games.Metrics;

/// <summary>
/// An interface for the SystemSettings Module
/// </summary>
public interface ISystemSettingsModule
{
    /// <summary>
    /// Gets the user language set in the Windows OS.
    /// </summary>
    string Language { get; }

    /// <summary>
    /// Gets the user region set in the Windows OS.
    /// </summary>
    string Region { get; }

    /// <summary>
    /// Gets a GUID representing the current process's session.
    /// </summary>
    Guid SessionGuid { get; }

    /// <summary>
    /// Gets the module's HardwareProvider, scoped to the lifetime of the module.
    /// </summary>
    Scoped<IHardwareProvider> HardwareProvider { get; }

    /// <summary>
    /// Event to notify when the graphics api type has been determined and queued which then flows to
    /// metrics while ensuring endpoints are synchronized.
    /// </summary>
    event EventHandler<GraphicsApiType> GraphicsApiTypeDetermined;

    /// <summary>
    /// Processes the request and determines the graphics stack (a.k.a GraphicsApiType) that should
    /// be used with this session. This stack is determined with the following order of priority:
    ///   1) Graphics stack forced in the command line and forceUseGuestAngle flag value
    ///   2) latest value in the Google flag snapshot
    ///   3) User override profile settings value
    ///   4) Everything is default or there was some error
    /// </summary>
    /// <param name="userOverrideMode">The user override mode used by the process manager's
    /// user override mode</param>
    /// <param name="forceUseGuestAngleFlagValue">force use guest angle setting determined from
    /// the valid command line argument or the flag snapshot value. This only indirectly affects
    /// the graphics api type outcome unless Angle is chosen while this flag is true.</param>
    /// <param name="overrideLuid">Optional override luid to use when choosing the appropriate
    /// physical device to use during graphics stack determination.</param>
    /// <returns>GraphicsPolicy with selected api and GPU</returns>
    Task<GraphicsPolicy> DetermineGraphicsStackAndGpuAsync(
        RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode userOverrideMode,
        bool forceUseGuestAngleFlagValue,
        long? overrideLuid);

    /// <summary>
    /// Determines if the specific GPU supports Desktop Window Manager (DWM) flip model.
    /// </summary>
    /// <param name="gpuAdapter">The GPU Adapter to determine flip support for. If this is null,
    /// it is considered no support.</param>
    /// <returns>True if supported, false if the GPU is not supported or DWM flip is otherwise disabled
    /// by some flag.</returns>
    Task<bool> DetermineDxgiFlipModelSupportAsync(GpuAdapter? gpuAdapter);
}
