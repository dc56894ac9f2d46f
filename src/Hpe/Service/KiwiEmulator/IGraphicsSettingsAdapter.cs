/*
 * Turns the emulator, Nexus and gfxstream-performance feature settings from an experiment flag
 * snapshot into one emulator graphics setting.
 */
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Shared.V1;
using static Google.Hpe.Shared.V1.ExperimentFlagSnapshot.Types.Features.Types;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Adaptor KiwiEmulatorFeature to EmulatorGraphicsSetting.
    /// </summary>
    public interface IGraphicsSettingsAdapter : IModule<EmulatorCompatible>
    {
        /// <summary>
        /// Each argument is a feature message nested in the Features type of
        /// ExperimentFlagSnapshot.
        /// </summary>
        Task<EmulatorGraphicsSetting> GetGraphicsSettingAsync(
            KiwiEmulatorFeature kiwiEmulatorFeature,
            NexusFeature nexusFeature,
            GfxstreamPerformanceFeature gfxstreamPerformanceFeature);
    }
}
