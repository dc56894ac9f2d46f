/*
 * Two policies decide whether Houdini is requested: the production one defers to the hardware
 * provider's flag and logs the choice, while the development one decides from the CPU
 * manufacturer.
 */
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.SystemSettings;
using Google.Play.Games.Logging;
namespace Google.Hpe.Service.KiwiEmulator
{
    internal class EmulatorFeaturePolicyProd : IEmulatorFeaturePolicy
    {
                private static readonly Logger _log =
            Logger.ForEnclosingType();
        public bool IsHoudiniEnabled(IHardwareProvider hardwareProvider)
        {
            bool result = hardwareProvider.IsHoudiniEnabled;
            _log.Info($"Requesting Houdini to be {result:enabled|disabled}");
            return result;
        }
    }
    internal class EmulatorFeaturePolicyDev : IEmulatorFeaturePolicy
    {
        public bool IsHoudiniEnabled(IHardwareProvider hardwareProvider)
        {
            var cpuManufacturer = hardwareProvider.CpuManufacturer;
            // Enables Houdini for any Intel or AMD CPU, whatever the provider's own flag says.
            return cpuManufacturer == CpuManufacturer.Intel
                || cpuManufacturer == CpuManufacturer.Amd;
        }
    }
}
