/*
 * Reports host hardware figures: core count, memory sizes in megabytes, CPU maker and a Houdini
 * flag. Available virtual memory is nullable, so callers must handle a missing value.
 */
using Google.Hpe.HardwareInfo;

namespace Google.Hpe.Service.SystemSettings
{
    public interface IHardwareProvider
    {
        public int LogicalCoreCount { get; }

        public int RamSizeMb { get; }

        public int? AvailableVirtualMemMb { get; }

        public int AvailablePhysicalMemMb { get; }

        public CpuManufacturer CpuManufacturer { get; }

        public bool IsHoudiniEnabled { get; }
    }
}
