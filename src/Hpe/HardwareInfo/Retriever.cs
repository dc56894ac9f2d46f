using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Google.Hpe.Service.SystemCompatibility;
using Google.Play.Games.Logging;
using Microsoft.Win32;

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Reads facts about the host machine from WMI, the registry and the Windows Hypervisor Platform.
/// </summary>
public static class Retriever
{
    private const string GraphicsDriversKeyPath = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

    /// <summary>
    /// The value of HwSchMode when hardware-accelerated GPU scheduling is on (1 is off).
    /// </summary>
    private const int HwSchModeEnabled = 2;

    /// <summary>
    /// WHV_CAPABILITY_CODE WHvCapabilityCodeHypervisorPresent: whether the hypervisor runs and the platform API works.
    /// </summary>
    private const int WHvCapabilityCodeHypervisorPresent = 0;

    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// The maker and model of the machine (WMI Win32_ComputerSystem).
    /// </summary>
    /// <exception cref="ManagementException">WMI can't be queried.</exception>
    public static ComputerSystemEntry GetComputerSystemEntryFromWmi()
    {
        using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
        using var results = searcher.Get();
        var system = results.Cast<ManagementBaseObject>().FirstOrDefault();
        return new ComputerSystemEntry(
            system?["Manufacturer"] as string ?? "",
            system?["Model"] as string ?? "");
    }

    /// <summary>
    /// One entry per CPU socket (WMI Win32_Processor), in WMI's order.
    /// </summary>
    /// <exception cref="ManagementException">WMI can't be queried.</exception>
    public static IReadOnlyList<CpuEntry> GetCpuEntriesFromWmi()
    {
        using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>()
            .Select(cpu => new CpuEntry((cpu["Name"] as string)?.Trim()))
            .ToList();
    }

    /// <summary>
    /// The free virtual memory in kilobytes (WMI Win32_OperatingSystem.FreeVirtualMemory); null when WMI can't tell.
    /// </summary>
    public static ulong? GetFreeVirtualMemoryFromWmi()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT FreeVirtualMemory FROM Win32_OperatingSystem");
            using var results = searcher.Get();
            return results.Cast<ManagementBaseObject>().FirstOrDefault()?["FreeVirtualMemory"] as ulong?;
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            _log.Warn($"Cannot read the free virtual memory: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Whether the Windows Hypervisor Platform is installed and its hypervisor runs: Off when the platform's library
    /// is missing or reports no hypervisor, Unknown when the query fails.
    /// </summary>
    public static TriState IsWhpxPresent()
    {
        try
        {
            var hr = WHvGetCapability(WHvCapabilityCodeHypervisorPresent, out var present, sizeof(int), out _);
            if (hr < 0)
            {
                _log.Warn($"WHvGetCapability failed: 0x{hr:X8}");
                return TriState.Unknown;
            }
            return present != 0 ? TriState.On : TriState.Off;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // The platform's library is there only when the Windows feature is installed.
            return TriState.Off;
        }
    }

    /// <summary>
    /// Whether hardware-accelerated GPU scheduling is on (HKLM\...\GraphicsDrivers HwSchMode); off when not set or
    /// unreadable, as where there is no registry.
    /// </summary>
    public static bool GetHwGpuSchedulerEnabled()
    {
        if (!System.OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(GraphicsDriversKeyPath);
            return key?.GetValue("HwSchMode") is int and HwSchModeEnabled;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or
                                      System.IO.IOException)
        {
            _log.Warn($"Cannot read the GPU scheduling mode: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Whether the emulator can snapshot its VM: the snapshot's encryption needs the CPU's AES
    /// instructions.
    /// </summary>
    public static bool IsVmSnapshottingSupported(IHardwareCompatibilityLib hardwareCompatibilityLib) =>
        hardwareCompatibilityLib.IsAesInstructionSetSupported();

    [DllImport("WinHvPlatform.dll")]
    private static extern int WHvGetCapability(
        int capabilityCode, out int capabilityBuffer, uint capabilityBufferSizeInBytes, out uint writtenSizeInBytes);

    /// <summary>
    /// The machine as WMI names it.
    /// </summary>
    public sealed record ComputerSystemEntry(string Manufacturer, string Model);

    /// <summary>
    /// A CPU as WMI names it.
    /// </summary>
    /// <param name="CpuVersion">The processor's full name and version (Win32_Processor.Name); null if WMI gives none.</param>
    public sealed record CpuEntry(string? CpuVersion);
}
