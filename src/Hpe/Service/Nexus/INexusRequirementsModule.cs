using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using static Google.Hpe.HardwareInfo.Nexus;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.RuntimeSettings;
using static Google.Hpe.Service.RuntimeSettings.RuntimeSettingsModuleState.Types;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Enum representing values of RuntimeSettings::NexusEnabled.
/// </summary>
[Flags]
public enum EnabledFlag
{
    /// <summary>
    /// Nexus acceleration is applied to no GPU.
    /// </summary>
    None = 0,
    /// <summary>
    /// Each vendor group takes its own bit so groups can be combined; AmdPreRdna is 1.
    /// </summary>
    AmdPreRdna = 1 << 0,
    /// <summary>
    /// AmdRdna is 2, so AmdPreRdna | AmdRdna is 3.
    /// </summary>
    AmdRdna = 1 << 1,
    /// <summary>
    /// Both AMD groups together, value 3; a check against it should test both bits, not equality
    /// with one.
    /// </summary>
    AllVendors = AmdPreRdna | AmdRdna,
}

/// <summary>
/// Defines the interface for the NexusRequirementsModule.
/// </summary>
public interface INexusRequirementsModule : IModule<EmulatorCompatible>
{
    /// <summary>
    /// Gets the list of GpuSpec for all GPUs on the device.
    /// This method caches the results from the GetGpuForEmulatorAsync call.
    /// </summary>
    /// <returns>The list of GpuSpec collected.</returns>
    public Task<IList<GpuSpec>> GetGpuSpecsAsync();

    /// <summary>
    /// Gets the flag that represents too which GPUs Nexus acceleration should be applied.
    /// </summary>
    /// <remarks>
    /// The result is contingent on the userOverrideMode (which can be set directly by the user,
    /// or via AB phenotype values).
    /// </remarks>
    public Task<EnabledFlag> GetNexusEnabledAsync(GraphicsStackOverrideMode userOverrideMode);

    /// <summary>
    /// Gets whether the given driver is compatible with the Nexus graphics stack.
    /// </summary>
    public Task<bool> IsDriverCompatibleAsync(GpuAdapter gpuAdapter, MatchLevel matchLevel);

    /// <summary>
    /// Gets whether the driver has any of the incompatible features found in the Nexus Incompatible Feature List.
    /// </summary>
    public Task<bool> GetNexusIncompatibleFeaturesPresentAsync(GpuAdapter gpu);

    /// <summary>
    /// Gets whether the host OS supports Nexus host composition mode.
    /// </summary>
    public Task<bool> IsHostCompositionEnabledAsync();

    /// <summary>
    /// Gets whether to log client test codes to Abuse Motes.
    /// </summary>
    public Task<bool> ShouldLogNexusEligibilityTestCodeAsync();
}
