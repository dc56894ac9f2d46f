using Google.Hpe.Service.SystemSettings;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Provides methods relating to Emulator Features.
    /// </summary>
    public interface IEmulatorFeaturePolicy
    {
        /// <summary>
        /// Determines whether or not Houdini should be enabled in the emulator.
        /// </summary>
        bool IsHoudiniEnabled(IHardwareProvider hardwareProvider);
    }
}
