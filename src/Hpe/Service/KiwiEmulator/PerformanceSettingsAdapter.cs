/*
 * Adjusts emulator launch settings to the host. It clamps the configured vCPU count to the
 * machine's logical cores and picks a maximum guest memory from settings or flags. It also caps
 * the refresh rate on lower machine tiers and, on hosts with few cores, adds guest parameters and
 * a larger audio block count. When the footprint-control flag is on, VM-shape values from the
 * runtime settings module replace the CPU and memory results where present. Every result is
 * recomputed on each read or call.
 */
using System;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator;

/// <summary>
///     This class adapts emulator settings to reflect the capabilities of the System we are running on.
/// </summary>
public class PerformanceSettingsAdapter : IPerformanceSettingsAdapter
{
    /// <summary>
    /// Hosts with this many logical cores or fewer get the extra guest backoff parameters and the
    /// larger audio block count.
    /// </summary>
    private const int ConstrainedCoreCount = 4;
    /// <summary>
    /// This cap applies to the refresh rate when the machine tier is neither High nor VeryHigh.
    /// </summary>
    private const int ConstrainedRefreshRate = 30;

    private static readonly Logger _log = Logger.ForEnclosingType();
    private readonly int _emulatorSettingsCpuCount;
    private readonly string _emulatorSettingsGuestParams;
    private readonly ExperimentFlagSnapshot _experimentFlagSnapshot;
    private readonly IHardwareProvider _hardwareProvider;
    private readonly IRuntimeSettingsModule _runtimeSettingsModuleRef;
    private readonly ISystemCompatibilityModule _systemCompatibilityModuleRef;

    public bool AutoExpandRam { get; set; } = true;

    /// <summary>
    /// The CPU count is stored without checks, while every reference argument must be non-null.
    /// </summary>
    internal PerformanceSettingsAdapter(int emulatorSettingsCpuCount,
        string emulatorSettingsGuestParams,
        IHardwareProvider hardwareProvider,
        IRuntimeSettingsModule runtimeSettingsModuleRef,
        ISystemCompatibilityModule systemCompatibilityModuleRef,
        ExperimentFlagSnapshot experimentFlagSnapshot)
    {
        _emulatorSettingsCpuCount = emulatorSettingsCpuCount;
        _emulatorSettingsGuestParams = Require.NotNull(emulatorSettingsGuestParams);
        _hardwareProvider = Require.NotNull(hardwareProvider);
        _runtimeSettingsModuleRef = Require.NotNull(runtimeSettingsModuleRef);
        _systemCompatibilityModuleRef = Require.NotNull(systemCompatibilityModuleRef);
        _experimentFlagSnapshot = Require.NotNull(experimentFlagSnapshot);
    }

    public int CpuCount
    {
        // One logical core is left to the host, but never fewer than one vCPU. Configured 8 on a
        // 6-core host gives min(8, 5) = 5, and a 1-core host gives max(0, 1) = 1.
        get
        {
            // Constrain CPU count
            var cpuCount =
                Math.Min(_emulatorSettingsCpuCount, Math.Max(_hardwareProvider.LogicalCoreCount - 1, 1));

            if (_experimentFlagSnapshot.Features.PerformanceCenterFeature.EnableFootprintControl)
            {
                // A VM-shape vCPU value replaces the clamped count outright, even if it is larger.
                // The clamped value is kept only when the shape value is null.
                cpuCount = _runtimeSettingsModuleRef.VcpuVmshape ?? cpuCount;
                _log.Info($"Using Vcpus based on VmShape {cpuCount}");
                return cpuCount;
            }

            if (cpuCount != _emulatorSettingsCpuCount)
            {
                _log.Info($"VCPU count({_emulatorSettingsCpuCount}) too high. Setting to {cpuCount}");
            }

            return cpuCount;
        }
    }

    public int Maxmemory
    {
        get
        {
            // An unset or non-numeric setting parses to null and falls through to the flag
            // snapshot's value, then to 0.
            int? value = PerformanceSettingsAdapter.TryParse(EmulatorSettings.Default.MaximumGuestMemoryMb);
            int maxMemory = value ?? _experimentFlagSnapshot?.Features?.KiwiEmulatorFeature?.MaximumGuestMemoryMb ?? 0;

            if (_experimentFlagSnapshot?.Features?.PerformanceCenterFeature?.EnableFootprintControl == true)
            {
                // With footprint control on, a non-null VM-shape value wins over both the setting
                // and the flag.
                value = _runtimeSettingsModuleRef.MaxmemVmshape;
                maxMemory = value ?? maxMemory;
                _log.Info($"Using MaxMemory based on VmShape {maxMemory}");
            }

            return maxMemory;
        }
    }

    /// <summary>
    ///     Get the refresh rate, taking machine tier and override settings into account.
    /// </summary>
    /// <param name="configuredRefreshRate">The default refresh rate according to configuration settings.</param>
    /// <param name="ignoreOverride">
    ///     If true, RuntimeSettings overrides will be ignored.
    ///     This is used only when the code has already taken these settings into account, e.g. by extracting the override
    ///     and passing it directly in the <paramref name="configuredRefreshRate" /> parameter, or by reusing a prior result.
    /// </param>
    /// <returns>A safe and/or overridden refresh rate, per the provided configuration and settings information.</returns>
    public uint GetRefreshRate(uint configuredRefreshRate, bool ignoreOverride = false)
    {
        // Overrides
        if (!ignoreOverride && _runtimeSettingsModuleRef.RefreshRateOverride is {} refreshRateOverride)
        {
            // An override is returned as is and does not go through the machine tier cap below.
            _log.Info($"Refresh rate override set to {refreshRateOverride}");
            return refreshRateOverride;
        }

        // Machine tiers
        var actualRefreshRate = configuredRefreshRate;
        // A missing assessment or tier falls back to default(Tier) instead of throwing.
        var machineTier = _systemCompatibilityModuleRef.ObservableSystemCompatibilityState.GetCurrentState()
            .Assessment?.MachineTier?.MachineTier ?? default;
        var isConstrained = machineTier is not (Tier.High or Tier.VeryHigh);

        // The cap only lowers the rate: on a constrained tier, 60 becomes 30, while a configured
        // 24 stays 24.
        if (isConstrained && ConstrainedRefreshRate < configuredRefreshRate)
        {
            actualRefreshRate = PerformanceSettingsAdapter.ConstrainedRefreshRate;
            _log.Info(
                $"Constraining vsync to {actualRefreshRate} due to machine tier {machineTier}.");
        }

        return actualRefreshRate;
    }

    public string GuestParameters
    {
        get
        {
            var guestParams = _emulatorSettingsGuestParams;
            // The checks are plain substring tests, so a parameter already in the configured
            // string keeps its own value. Example: on a 4-core host with empty configured
            // parameters, the result is " androidboot.asg.backoffiters=400000
            // androidboot.asg.backoffincrement=1000", with a leading space.
            if (_hardwareProvider.LogicalCoreCount <= ConstrainedCoreCount)
            {
                if (!guestParams.Contains("androidboot.asg.backoffiters"))
                {
                    guestParams += " androidboot.asg.backoffiters=400000";
                }

                if (!guestParams.Contains("androidboot.asg.backoffincrement"))
                {
                    guestParams += " androidboot.asg.backoffincrement=1000";
                }
            }

            return guestParams;
        }
    }

    public int AudioHalBlockCount
    {
        get
        {
            // The same core threshold doubles the block count from 4 to 8.
            if (_hardwareProvider.LogicalCoreCount <= ConstrainedCoreCount)
            {
                return 8;
            }

            return 4;
        }
    }

    /// <summary>
    /// Returns null for a null or non-integer string instead of throwing.
    /// </summary>
    private static int? TryParse(string? value)
    {
        if (!int.TryParse(value, out var result))
        {
            return null;
        }

        return result;
    }
}
