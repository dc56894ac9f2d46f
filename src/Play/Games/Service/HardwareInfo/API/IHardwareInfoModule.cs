using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;
using OperatingSystem = Google.Hpe.HardwareInfo.OperatingSystem;

namespace Google.Play.Games.Service.HardwareInfo.API;

/// <summary>
/// Reads the host's hardware: CPU, memory, GPUs and their Vulkan support, the Windows version, the page file and the
/// hypervisor platform. Slow readings (WMI, the GPU check) are made once and kept.
/// </summary>
public interface IHardwareInfoModule
{
    /// <summary>The host's display adapters.</summary>
    Task<IReadOnlyCollection<GpuAdapter>> GetGpuAdaptersAsync(CancellationToken cancellationToken = default);

    /// <summary>Whether the host's Vulkan drivers can carry the Vulkan graphics stacks.</summary>
    Task<VulkanSupport> GetVulkanSupportAsync(CancellationToken cancellationToken = default);

    /// <summary>The GPU the renderer would pick.</summary>
    Task<VulkanGpuIdentifier> GetBestRenderingGpuAsync(CancellationToken cancellationToken = default);

    /// <summary>Whether DXGI flip-model presentation works on the adapter with this LUID.</summary>
    Task<bool> GetDxgiFlipModelSupportedAsync(long luid, CancellationToken cancellationToken);

    /// <summary>The host's memory modules.</summary>
    Task<IReadOnlyCollection<MemoryEntry>> GetMemoryEntriesAsync(CancellationToken cancellationToken = default);

    /// <summary>The host's Windows version.</summary>
    Task<OperatingSystem> GetOperatingSystemAsync(CancellationToken cancellationToken = default);

    /// <summary>The host's first CPU; null when it can't be read.</summary>
    CpuEntry? GetCpuInfo();

    /// <summary>Whether the Windows Hypervisor Platform runs.</summary>
    Task<TriState> GetIsWhpxPresentAsync(CancellationToken cancellationToken = default);

    /// <summary>How the page file is set up, read anew.</summary>
    Task<PageFileState> GetPageFileStateAsync(CancellationToken cancellationToken = default);

    /// <summary>Turns the automatic system-managed page file on or off; whether that succeeded.</summary>
    Task<bool> SetAutomaticManagedPageFileAsync(bool enabled, CancellationToken cancellationToken = default);
}
