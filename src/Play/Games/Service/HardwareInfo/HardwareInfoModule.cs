using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;
using Google.Hpe.Service.VulkanDevicePropertiesProvider;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.HardwareInfo.API;
using OperatingSystem = Google.Hpe.HardwareInfo.OperatingSystem;

namespace Google.Play.Games.Service.HardwareInfo;

/// <summary>
/// Reads the host's hardware from DXGI, WMI and the GPU-check process. Readings that don't change while the program
/// runs (adapters, Vulkan devices, memory, CPU, Windows version) are made once, on first request; the page file state
/// is read anew each time.
/// </summary>
public sealed class HardwareInfoModule : IHardwareInfoModule
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IVulkanDevicePropertiesProvider _vulkanDevicePropertiesProvider;
    private readonly Lazy<Task<IReadOnlyList<VulkanDeviceProperties>>> _vulkanDevices;
    private readonly Lazy<Task<IReadOnlyCollection<GpuAdapter>>> _gpuAdapters;
    private readonly Lazy<Task<IReadOnlyCollection<MemoryEntry>>> _memoryEntries;
    private readonly Lazy<Task<OperatingSystem>> _operatingSystem;
    private readonly Lazy<CpuEntry?> _cpu;

    public HardwareInfoModule(IVulkanDevicePropertiesProvider vulkanDevicePropertiesProvider)
    {
        _vulkanDevicePropertiesProvider = Require.NotNull(vulkanDevicePropertiesProvider);
        _vulkanDevices = new(ReadVulkanDevicesAsync);
        _gpuAdapters = new(ReadGpuAdaptersAsync);
        _memoryEntries = new(() => Task.Run(ReadMemoryEntries));
        _operatingSystem = new(() => Task.Run(ReadOperatingSystem));
        _cpu = new(ReadCpu);
    }

    /// <inheritdoc />
    public Task<IReadOnlyCollection<GpuAdapter>> GetGpuAdaptersAsync(CancellationToken cancellationToken = default) =>
        _gpuAdapters.Value.WaitAsync(cancellationToken);

    /// <inheritdoc />
    public async Task<VulkanSupport> GetVulkanSupportAsync(CancellationToken cancellationToken = default) =>
        VulkanSupport.FromDevices(await _vulkanDevices.Value.WaitAsync(cancellationToken));

    /// <inheritdoc />
    public Task<VulkanGpuIdentifier> GetBestRenderingGpuAsync(CancellationToken cancellationToken = default) =>
        _vulkanDevicePropertiesProvider.GetBestRenderingGpuAsync(cancellationToken);

    /// <summary>
    /// Flip-model presentation needs Windows 10 or later and a hardware adapter; it is supported on the adapter with
    /// this LUID when both hold.
    /// </summary>
    public async Task<bool> GetDxgiFlipModelSupportedAsync(long luid, CancellationToken cancellationToken)
    {
        var os = await GetOperatingSystemAsync(cancellationToken);
        var adapters = await GetGpuAdaptersAsync(cancellationToken);
        return os.MajorVersion >= 10 && adapters.Any(a => a.Luid == luid);
    }

    /// <inheritdoc />
    public Task<IReadOnlyCollection<MemoryEntry>> GetMemoryEntriesAsync(CancellationToken cancellationToken = default) =>
        _memoryEntries.Value.WaitAsync(cancellationToken);

    /// <inheritdoc />
    public Task<OperatingSystem> GetOperatingSystemAsync(CancellationToken cancellationToken = default) =>
        _operatingSystem.Value.WaitAsync(cancellationToken);

    /// <inheritdoc />
    public CpuEntry? GetCpuInfo() => _cpu.Value;

    /// <inheritdoc />
    public Task<TriState> GetIsWhpxPresentAsync(CancellationToken cancellationToken = default) =>
        Task.Run(Retriever.IsWhpxPresent, cancellationToken);

    /// <inheritdoc />
    public Task<PageFileState> GetPageFileStateAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            using var system = QueryFirst("SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem");
            return new PageFileState(system?["AutomaticManagedPagefile"] as bool? ?? false);
        }, cancellationToken);

    /// <inheritdoc />
    public Task<bool> SetAutomaticManagedPageFileAsync(bool enabled, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                using var results = searcher.Get();
                foreach (ManagementObject system in results)
                {
                    using (system)
                    {
                        system["AutomaticManagedPagefile"] = enabled;
                        system.Put();
                    }
                }

                return true;
            }
            catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
            {
                _log.Warn($"Cannot change the page file setting: {e.Message}");
                return false;
            }
        }, cancellationToken);

    private async Task<IReadOnlyList<VulkanDeviceProperties>> ReadVulkanDevicesAsync()
    {
        try
        {
            return (await _vulkanDevicePropertiesProvider.GetVulkanDevicePropertiesAsync(CancellationToken.None))
                .ToList();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Warn($"Cannot read the Vulkan devices: {e.Message}");
            return Array.Empty<VulkanDeviceProperties>();
        }
    }

    /// <summary>
    /// The DXGI adapters, each joined by LUID with the Vulkan device that reports it.
    /// </summary>
    private async Task<IReadOnlyCollection<GpuAdapter>> ReadGpuAdaptersAsync()
    {
        var dxgiAdapters = await Task.Run(() =>
        {
            try
            {
                return DxgiAdapters.Read();
            }
            catch (Exception e) when (e is COMException or DllNotFoundException or EntryPointNotFoundException)
            {
                _log.Warn($"Cannot list the display adapters: {e.Message}");
                return Array.Empty<DxgiAdapters.Adapter>();
            }
        });
        var vulkanDevices = await _vulkanDevices.Value;
        return WithDualGraphicsCapability(dxgiAdapters.Select(a =>
        {
            var vulkan = vulkanDevices.FirstOrDefault(d => d.UniqueIdentifier?.Luid == a.Luid);
            return new GpuAdapter
            {
                Name = a.Description,
                DriverVersion = a.DriverVersion,
                VendorId = a.VendorId,
                DeviceId = a.DeviceId,
                Luid = a.Luid,
                DedicatedVideoMemory = a.DedicatedVideoMemory,
                DedicatedSystemMemory = a.DedicatedSystemMemory,
                DeviceProperties = vulkan,
                Discrete = vulkan == null ? TriState.Unknown : vulkan.Discrete ? TriState.On : TriState.Off,
            };
        }).ToList());
    }

    /// <summary>
    /// On a host with both a discrete and an integrated GPU, the discrete ones render for the
    /// display the integrated one drives, so they get the windowed-games optimization capability.
    /// </summary>
    internal static IReadOnlyCollection<GpuAdapter> WithDualGraphicsCapability(IReadOnlyCollection<GpuAdapter> adapters)
    {
        var dualGraphics = adapters.Any(a => a.Discrete == TriState.On) && adapters.Any(a => a.Discrete == TriState.Off);
        return adapters.Select(a => dualGraphics && a.Discrete == TriState.On
                ? a with { DualGraphicsCapability = DualGraphicsCapability.DualGraphicsOptimizationForWindowedGames }
                : a)
            .ToList();
    }

    private static IReadOnlyCollection<MemoryEntry> ReadMemoryEntries()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Capacity, Speed FROM Win32_PhysicalMemory");
            using var results = searcher.Get();
            return results.Cast<ManagementBaseObject>()
                .Select(m => new MemoryEntry
                {
                    CapacityBytes = m["Capacity"] as ulong? ?? 0,
                    SpeedMhz = m["Speed"] as uint? ?? 0,
                })
                .ToList();
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            _log.Warn($"Cannot read the memory modules: {e.Message}");
            return Array.Empty<MemoryEntry>();
        }
    }

    private static OperatingSystem ReadOperatingSystem()
    {
        try
        {
            using var os = QueryFirst("SELECT Caption, Version FROM Win32_OperatingSystem");
            return OperatingSystem.FromWmi(os?["Caption"] as string, os?["Version"] as string);
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            _log.Warn($"Cannot read the Windows version: {e.Message}");
            var version = Environment.OSVersion.Version;
            return new OperatingSystem("", version.Major, version.Minor, version.Build);
        }
    }

    private static CpuEntry? ReadCpu()
    {
        try
        {
            using var cpu = QueryFirst(
                "SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, CurrentClockSpeed, MaxClockSpeed " +
                "FROM Win32_Processor");
            return cpu == null
                ? null
                : new CpuEntry
                {
                    CpuVersion = (cpu["Name"] as string)?.Trim() ?? "",
                    CpuManufacturer = CpuEntry.ParseManufacturer(cpu["Manufacturer"] as string),
                    NumCores = cpu["NumberOfCores"] as uint? ?? 0,
                    NumLogicalProcessors = cpu["NumberOfLogicalProcessors"] as uint? ?? 0,
                    CurrentClockSpeedMhz = cpu["CurrentClockSpeed"] as uint? ?? 0,
                    MaxClockSpeedMhz = cpu["MaxClockSpeed"] as uint? ?? 0,
                };
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            _log.Warn($"Cannot read the CPU: {e.Message}");
            return null;
        }
    }

    private static ManagementBaseObject? QueryFirst(string query)
    {
        using var searcher = new ManagementObjectSearcher(query);
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().FirstOrDefault();
    }
}
