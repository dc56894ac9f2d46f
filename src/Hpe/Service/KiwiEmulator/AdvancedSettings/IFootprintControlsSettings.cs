using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.KiwiEmulator.AdvancedSettings
{
    /// <summary>
    /// Footprint control: maps the VM shape in force to the vCPU count and guest memory the
    /// emulator gets on this host, and tells which shapes the host can run.
    /// </summary>
    public interface IFootprintControlsSettings
    {
        /// <summary>The vCPU count and guest memory cap for the shape in force on this host.</summary>
        VmShapeConfig GetVmShapeConfig(IHardwareProvider hardwareProvider, ExperimentFlagSnapshot experimentFlagSnapshot);

        /// <summary>Whether the host can run <paramref name="shape"/>.</summary>
        bool IsShapeSupported(VmShape shape, IHardwareProvider hardwareProvider);

        /// <summary>Whether the host is large enough for footprint control at all.</summary>
        bool IsFootprintControlSupported(IHardwareProvider hardwareProvider);

        /// <summary>
        /// The shape in force: <see cref="VmShape.Unknown"/> when footprint control is off, else
        /// the shape picked, or <see cref="VmShape.Balanced"/> when none was.
        /// </summary>
        VmShape GetEffectiveShape(ExperimentFlagSnapshot experimentFlagSnapshot);

        /// <summary>A vCPU count and a guest memory size in MB.</summary>
        public sealed record VmShapeConfig
        {
            public VmShapeConfig(int vcpu, int memoryMb)
            {
                Vcpu = vcpu;
                MemoryMb = memoryMb;
            }

            public int Vcpu { get; }

            public int MemoryMb { get; }
        }
    }
}
