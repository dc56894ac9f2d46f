using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Delegate that returns an instance of IEmulatorFeaturePolicy
    /// </summary>
    public delegate IEmulatorFeaturePolicy EmulatorFeaturePolicyDelegate(
        ExperimentFlagSnapshot experimentFlagSnapshot,
        ISystemSettingsModule systemSettingsModule);
}
