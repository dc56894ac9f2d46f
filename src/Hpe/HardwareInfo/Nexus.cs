using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Rules of the Nexus graphics stack, where the guest runs the GPU maker's own driver: which GPUs it supports, which
/// installed drivers it works with, and where its driver package lies.
/// </summary>
public static class Nexus
{
    /// <summary>The first device ID of AMD's discrete RDNA GPUs (Navi 10).</summary>
    private const uint FirstNaviDeviceId = 0x7310;

    /// <summary>AMD integrated GPUs of the RDNA architectures (Van Gogh, Rembrandt, Raphael, Mendocino, Phoenix).</summary>
    private static readonly HashSet<uint> _rdnaIntegratedDeviceIds = new()
    {
        0x163F, 0x1681, 0x164E, 0x1506, 0x15BF, 0x15C8,
    };

    /// <summary>
    /// AMD pre-RDNA GPU families Nexus supports, as device ID ranges: Polaris, Vega and the Vega integrated GPUs.
    /// </summary>
    private static readonly (uint First, uint Last)[] _preRdnaSupportedDeviceIds =
    {
        (0x67C0, 0x67FF), (0x6980, 0x699F), (0x6860, 0x687F), (0x69A0, 0x69AF), (0x66A0, 0x66AF),
        (0x15D8, 0x15DD), (0x1636, 0x1638), (0x164C, 0x164C),
    };

    /// <summary>
    /// How closely an adapter has to fit a spec: its maker alone, or its maker and installed driver.
    /// </summary>
    public enum MatchLevel
    {
        /// <summary>Only the vendor (and architecture) must fit.</summary>
        Vendor,

        /// <summary>The installed driver must fit too.</summary>
        Driver,
    }

    /// <summary>
    /// Whether the device ID names an AMD RDNA GPU.
    /// </summary>
    public static bool IsRdnaDeviceId(uint vendorId, uint deviceId) =>
        vendorId == GpuAdapter.AMD_VENDOR_ID &&
        (deviceId >= FirstNaviDeviceId && deviceId <= 0x7FFF || _rdnaIntegratedDeviceIds.Contains(deviceId));

    /// <summary>
    /// Whether Nexus supports the GPU: an AMD RDNA GPU, or an AMD pre-RDNA GPU of a supported family.
    /// </summary>
    public static bool IsSupportedDevice(GpuAdapter gpuAdapter) =>
        gpuAdapter.IsAmd &&
        (gpuAdapter.IsRdnaGpu() ||
         _preRdnaSupportedDeviceIds.Any(range =>
             gpuAdapter.DeviceId >= range.First && gpuAdapter.DeviceId <= range.Last));

    /// <summary>
    /// Whether the adapter fits one of the specs. At <see cref="MatchLevel.Vendor"/> the vendor and architecture
    /// decide; at <see cref="MatchLevel.Driver"/> the installed driver's version must also be at least the spec's
    /// minimum and outside its deny list, a built-in spec needs the driver's own Nexus package, and, when
    /// <paramref name="checkBundledFiles"/> is set, a bundled spec needs its driver files under
    /// <paramref name="vendorRootDir"/>.
    /// </summary>
    public static bool IsDriverCompatible(
        GpuAdapter gpuAdapter,
        IEnumerable<GpuSpec> supportedGpuSpecs,
        string vendorRootDir,
        MatchLevel matchLevel,
        bool checkBundledFiles)
    {
        foreach (var spec in supportedGpuSpecs)
        {
            if (spec.VendorId != gpuAdapter.VendorId || spec.IsRdna != gpuAdapter.IsRdnaGpu())
            {
                continue;
            }

            if (matchLevel == MatchLevel.Vendor)
            {
                return true;
            }

            if (!Version.TryParse(gpuAdapter.DriverVersion, out var driverVersion) ||
                driverVersion < spec.MinDriverVersion ||
                spec.DenyList.Contains(driverVersion))
            {
                continue;
            }

            if (spec.IsBuiltIn ? string.IsNullOrEmpty(gpuAdapter.NexusCabFile)
                : checkBundledFiles && GetBundledCabPath(gpuAdapter, vendorRootDir) is null)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// The adapter to render with on Nexus among those that fit the specs: the overriding adapter when it fits, else
    /// a discrete one before an integrated one, the one with the most video memory first. Null when none fits.
    /// </summary>
    public static GpuAdapter? GetBestRenderingGpu(
        IReadOnlyCollection<GpuAdapter> graphicsAdapters,
        IList<GpuSpec> supportedGpuSpecs,
        long? overrideLuid,
        string vendorRootDir,
        MatchLevel matchLevel)
    {
        var compatible = graphicsAdapters
            .Where(a => IsDriverCompatible(a, supportedGpuSpecs, vendorRootDir, matchLevel, true))
            .ToList();
        if (overrideLuid is { } luid && compatible.Any(a => a.Luid == luid))
        {
            return compatible.First(a => a.Luid == luid);
        }

        return compatible
            .OrderByDescending(a => a.Discrete == TriState.On)
            .ThenByDescending(a => a.DedicatedVideoMemory)
            .Cast<GpuAdapter?>()
            .FirstOrDefault();
    }

    /// <summary>
    /// The Nexus driver package for the adapter: the installed driver's own when it ships one, else the bundled one
    /// under <paramref name="vendorRootDir"/>; null when there is none.
    /// </summary>
    public static string? GetCabPath(GpuAdapter gpuAdapter, string vendorRootDir)
    {
        if (!string.IsNullOrEmpty(gpuAdapter.NexusCabFile) && File.Exists(gpuAdapter.NexusCabFile))
        {
            return gpuAdapter.NexusCabFile;
        }

        return GetBundledCabPath(gpuAdapter, vendorRootDir);
    }

    /// <summary>
    /// The bundled package &lt;vendorRoot&gt;/umd/amd/&lt;rdna|pre-rdna&gt;/odm.cab for an AMD adapter, if it exists.
    /// </summary>
    private static string? GetBundledCabPath(GpuAdapter gpuAdapter, string vendorRootDir)
    {
        if (!gpuAdapter.IsAmd || string.IsNullOrEmpty(vendorRootDir))
        {
            return null;
        }

        var path = Path.Combine(vendorRootDir, "umd", "amd", gpuAdapter.IsRdnaGpu() ? "rdna" : "pre-rdna", "odm.cab");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// A GPU family Nexus supports and the installed drivers it accepts for it.
    /// </summary>
    public sealed class GpuSpec
    {
        /// <summary>Creates a spec.</summary>
        /// <param name="vendorId">The PCI vendor ID.</param>
        /// <param name="isBuiltIn">Whether the installed driver brings Nexus itself, rather than the bundled one.</param>
        /// <param name="isRdna">Whether the spec is for the RDNA architectures.</param>
        /// <param name="minDriverVersion">The lowest installed driver version accepted.</param>
        /// <param name="denyList">Installed driver versions refused.</param>
        public GpuSpec(uint vendorId, bool isBuiltIn, bool isRdna, Version minDriverVersion, DenyListWithRanges denyList)
        {
            VendorId = vendorId;
            IsBuiltIn = isBuiltIn;
            IsRdna = isRdna;
            MinDriverVersion = minDriverVersion;
            DenyList = denyList;
        }

        /// <summary>The PCI vendor ID.</summary>
        public uint VendorId { get; }

        /// <summary>Whether the installed driver brings Nexus itself.</summary>
        public bool IsBuiltIn { get; }

        /// <summary>Whether the spec is for the RDNA architectures.</summary>
        public bool IsRdna { get; }

        /// <summary>The lowest installed driver version accepted.</summary>
        public Version MinDriverVersion { get; }

        /// <summary>Installed driver versions refused.</summary>
        public DenyListWithRanges DenyList { get; }
    }

    /// <summary>
    /// Driver versions refused, written as a comma-separated list of versions ("31.0.21001.45002") and inclusive
    /// ranges ("31.0.21001.1-31.0.21001.9"). Entries that don't parse are ignored.
    /// </summary>
    public sealed class DenyListWithRanges
    {
        private readonly List<(Version First, Version Last)> _ranges = new();

        /// <summary>Parses the list; null or empty refuses nothing.</summary>
        public DenyListWithRanges(string? denyList)
        {
            foreach (var entry in (denyList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var bounds = entry.Split('-', StringSplitOptions.TrimEntries);
                if (bounds.Length is 1 or 2 &&
                    Version.TryParse(bounds[0], out var first) &&
                    Version.TryParse(bounds[^1], out var last))
                {
                    _ranges.Add((first, last));
                }
            }
        }

        /// <summary>Whether the version is refused.</summary>
        public bool Contains(Version version) =>
            _ranges.Any(range => version >= range.First && version <= range.Last);
    }
}
