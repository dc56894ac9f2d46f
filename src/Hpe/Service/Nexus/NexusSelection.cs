/*
 * Decides which GPU adapter, if any, Nexus runs on and which Reason explains a rejection, and
 * locates the AMD driver manifest under a vendor root directory. TryNexusEligibleGpu picks the
 * best matching adapter and wraps it in a Result. TryNexusGpu takes such a Result and filters it
 * by the enabled-vendor flags. Result is a closed pair of records: Gpu or Failure carrying a
 * Reason.
 */
using Google.Hpe.HardwareInfo;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Play.Games.Service.HardwareInfo.API;
using static Google.Hpe.HardwareInfo.Nexus;

namespace Google.Hpe.Service.Nexus {
  public class NexusSelection {
    private const uint AmdVendorId = 0x1002;

    private readonly string _vendorRootDir;

    private static readonly Logger _log = Logger.ForEnclosingType();

    public NexusSelection(string vendorRootDir) {
      _vendorRootDir = Require.NotNull(vendorRootDir);
    }

    /// <summary>
    /// AllVendors accepts every adapter, non-AMD ones included; otherwise an AMD adapter needs the
    /// bit for its own family (RDNA or pre-RDNA), and any other vendor is rejected.
    /// </summary>
    private static bool IsVendorEnabled(GpuAdapter gpuAdapter,
        EnabledFlag enabledFlag) {
      if (enabledFlag == EnabledFlag.AllVendors) {
        return true;
      }

      // check vendor and whether nexus is enabled for it
      return gpuAdapter.VendorId switch {
        AmdVendorId => gpuAdapter.IsRdnaGpu() ?
                enabledFlag.HasFlag(EnabledFlag.AmdRdna) :
                enabledFlag.HasFlag(EnabledFlag.AmdPreRdna),
        _ => false
      };
    }

    public NexusSelection.Result TryNexusGpu(
        Result eligibleResult,
        EnabledFlag nexusEnabledFlag) {
      // None is checked first, so it overrides everything: an eligibility Failure such as
      // IncompatibleDriver is replaced by Disabled. With any other flag, a Gpu result survives
      // only if its vendor is enabled, and a Failure passes through unchanged.
      return nexusEnabledFlag switch {
        EnabledFlag.None => new NexusSelection.Result.Failure(
            NexusSelection.Reason.Disabled),
        _ when eligibleResult is Result.Gpu {GpuAdapter: var gpuAdapter} =>
            IsVendorEnabled(gpuAdapter, nexusEnabledFlag) ?
                eligibleResult :
                new NexusSelection.Result.Failure(
                    NexusSelection.Reason.Disabled),
        _ when eligibleResult is Result.Failure =>
            eligibleResult,
        _ =>
            eligibleResult
      };
    }

    public NexusSelection.Result TryNexusEligibleGpu(
        IReadOnlyCollection<GpuAdapter> graphicsAdapters,
        IList<GpuSpec> supportedGpuSpecs,
        long? overrideLuid,
        bool matchVendorOnly) {
      // Vendor-only matching ignores the driver; when driver matching fails, the same vendor-only
      // match is run again below to separate driver failures from vendor failures.
      MatchLevel localMatchLevel = matchVendorOnly ? MatchLevel.Vendor : MatchLevel.Driver;
      GpuAdapter? bestNexusGpu = GetBestRenderingGpu(graphicsAdapters,
          supportedGpuSpecs,
          overrideLuid,
          _vendorRootDir,
          localMatchLevel);
      // Find a gpu that is compatible with Nexus (via the driver compatibility matrix)
      if (bestNexusGpu is not null) {
        // The Nexus compatible gpu is returned if the user has overridden the
        // gpu, the gpu is discrete, or no discrete gpu is present.
        bool adapterOverridden = overrideLuid.Equals(bestNexusGpu.Value.Luid);
        bool gpuIsDiscrete = bestNexusGpu.Value.Discrete == TriState.TriTrue;
        // An unknown Discrete state counts as not discrete, both for the chosen GPU and here, so a
        // machine whose adapters all report unknown is treated as integrated-only.
        bool isIGpuOnly = graphicsAdapters.
            All(a => a.Discrete != TriState.TriTrue);
        // Example: an integrated AMD GPU matches while a discrete adapter from another vendor
        // exists and no override is set; all three conditions are false, so the result is
        // AdapterNonOptimal. A null override never matches, because a null nullable's Equals
        // returns false against a value.
        if (adapterOverridden || gpuIsDiscrete || isIGpuOnly) {
          // The device check runs only after placement is accepted, so a non-optimal adapter
          // reports AdapterNonOptimal even if its device is unsupported.
          if (!IsSupportedDevice(bestNexusGpu.Value)) {
            return new Result.Failure(Reason.IncompatibleDevice);
          }
          return new Result.Gpu(bestNexusGpu.Value);
        }
        return new Result.Failure(Reason.AdapterNonOptimal);
      }
      // Matching the vendor alone tells an incompatible driver apart from an
      // incompatible vendor.
      else if (localMatchLevel == MatchLevel.Driver) {
        // Second pass at vendor level: an adapter that matches the vendor but failed the driver
        // match makes the driver the culprit, so such an AMD GPU gives IncompatibleDriver rather
        // than IncompatibleVendor.
        GpuAdapter? nexusGpu = GetBestRenderingGpu(
            graphicsAdapters,
            supportedGpuSpecs,
            overrideLuid,
            _vendorRootDir,
            MatchLevel.Vendor);
        if (nexusGpu is not null) {
          _log.Info(
              $"Nexus not chosen. No Compatible Driver");
          return new Result.Failure(Reason.IncompatibleDriver);
        }
        return new Result.Failure(Reason.IncompatibleVendor);
      }

      // Reached only when matching was already vendor-only, so no finer second pass is possible.
      _log.Info(
              $"Nexus not chosen. No Compatible Vendor");
      return new Result.Failure(Reason.IncompatibleVendor);
    }

    public string GetDriverFilesJson(GpuAdapter gpuAdapter) {
      // For AMD adapters this builds <root>/umd/amd/rdna/amdvlk64.json or the pre-rdna equivalent;
      // any other vendor gets null, which callers must handle.
      return gpuAdapter.VendorId switch {
          AmdVendorId => Path.Combine(_vendorRootDir,
          "umd",
          "amd",
          gpuAdapter.IsRdnaGpu() ? "rdna" : "pre-rdna",
          "amdvlk64.json"),
          _ => null
      };
    }

    /// <summary>
    /// Logs each GPU adapter's driver version and the Nexus driver package found for it, blocking on the
    /// hardware query. Reading driver versions can throw; the error is logged and false returned.
    /// </summary>
    public bool TryBlockingNexusDllRetrieval(IHardwareInfoModule hardwareInfoModule) {
      try {
        // GetAwaiter().GetResult() blocks the caller and rethrows the task's own exception rather
        // than an AggregateException, so e.Message below is the underlying error.
        foreach (var adapter in hardwareInfoModule.GetGpuAdaptersAsync().GetAwaiter().GetResult()) {
          _log.Info($"GPU {adapter.Name} driver {adapter.DriverVersion}",
              $"Nexus package: {GetCabPath(adapter, _vendorRootDir) ?? "none"}");
        }
        return true;
      } catch (Exception e) {
        _log.Warn($"Failed to retrieve Nexus driver info: {e.Message}");
        return false;
      }
    }

    public enum Reason {
      Disabled,
      IncompatibleVendor,
      IncompatibleDevice,
      IncompatibleDriver,
      AdapterNonOptimal
    };

    public abstract record Result {
      /// <summary>
      /// The private constructor keeps the hierarchy closed, so Gpu and Failure are the only kinds
      /// of Result.
      /// </summary>
      private Result() {
      }

      public record Gpu(GpuAdapter GpuAdapter) : Result;

      public record Failure(Reason Reason) : Result;
    }
  }
}
