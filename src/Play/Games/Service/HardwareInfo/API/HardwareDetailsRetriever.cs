using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.HardwareInfo.API;

/// <summary>
/// Gathers the host's CPU, GPUs and memory modules from the hardware info module into the
/// <see cref="HwDetails"/> that metrics and feedback logs carry.
/// </summary>
public static class HardwareDetailsRetriever
{
    /// <summary>
    /// The host's hardware. No rendering GPU is chosen here, so each GPU's driver currentness is
    /// its default one.
    /// </summary>
    public static async Task<HwDetails> GetHardwareDetailsAsync(IHardwareInfoModule hardwareInfoModule)
    {
        var details = new HwDetails();
        if (hardwareInfoModule.GetCpuInfo() is { } cpu)
        {
            details.Cpus.Add(new HwDetails.Types.Cpu
            {
                CpuManufacturer = cpu.CpuManufacturer.ToString(),
                CpuVersion = cpu.CpuVersion,
            });
        }

        details.Gpus.Add((await hardwareInfoModule.GetGpuAdaptersAsync())
            .Select(adapter => ToGpu(adapter, gpu => gpu.DefaultDriverCurrentness = ToCurrentness(adapter))));
        details.Mems.Add((await hardwareInfoModule.GetMemoryEntriesAsync())
            .Select(mem => new HwDetails.Types.Mem { MemorySizeBytes = mem.CapacityBytes }));
        return details;
    }

    /// <summary>
    /// Every adapter of <paramref name="adapters"/>: the one with <paramref name="renderingGpu"/>'s
    /// LUID carries its driver currentness as the primary one, the others as secondary ones.
    /// </summary>
    public static IEnumerable<HwDetails.Types.Gpu> GetGpusWithDriverCurrentness(GpuAdapter renderingGpu,
        IEnumerable<GpuAdapter> adapters)
        => adapters.Select(adapter => ToGpu(adapter, gpu =>
        {
            if (adapter.Luid == renderingGpu.Luid)
            {
                gpu.PrimaryDriverCurrentness = ToCurrentness(adapter);
            }
            else
            {
                gpu.SecondaryDriverCurrentness = ToCurrentness(adapter);
            }
        }));

    private static HwDetails.Types.Gpu ToGpu(GpuAdapter adapter, System.Action<HwDetails.Types.Gpu> setCurrentness)
    {
        var gpu = new HwDetails.Types.Gpu
        {
            GpuName = adapter.Name ?? "",
            GpuDriverVersion = adapter.DriverVersion ?? "",
            GpuManufacturer = adapter.IsIntel ? "Intel" : adapter.IsNvidia ? "NVIDIA" : adapter.IsAmd ? "AMD"
                : $"0x{adapter.VendorId:X4}",
            GpuAdapterVramBytes = (long)adapter.DedicatedVideoMemory,
        };
        setCurrentness(gpu);
        return gpu;
    }

    // DriverCurrentnessStatus and GraphicsDriverCurrentness list the same states in the same order.
    private static GraphicsDriverCurrentness ToCurrentness(GpuAdapter adapter)
        => (GraphicsDriverCurrentness)adapter.DriverCurrentness;
}
