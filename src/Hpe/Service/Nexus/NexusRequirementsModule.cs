/*
 * Builds the Nexus driver requirements from phenotype flags: the accepted AMD driver specs, which
 * AMD GPU families Nexus is enabled for, and whether the hypervisor setup rules Nexus out for a
 * given GPU. Each public method goes through WhenActive on the flags controller (and, for
 * enablement, also the driver manager) and hands the resolved dependency to a private worker via
 * BlockingReturn or AsyncReturn. IsDriverCompatibleAsync chains GetGpuSpecsAsync into
 * IsDriverCompatible together with the vendor root directory captured at construction. Nothing is
 * cached between calls; every call re-reads the flags.
 */
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using static Google.Hpe.HardwareInfo.Nexus;
using static Google.Hpe.Service.RuntimeSettings.RuntimeSettingsModuleState.Types;

namespace Google.Hpe.Service.Nexus {
  public class NexusRequirementsModule
      : Module<EmulatorCompatible>, INexusRequirementsModule {
    /// <summary>
    /// Compared against GPU vendor IDs; all three specs built below use it, so only this vendor
    /// gets Nexus driver specs.
    /// </summary>
    private const uint AmdVendorId = 0x1002;

    private static readonly Logger _log =
        Logger.ForEnclosingType();

    private readonly IPhenotypeModule _phenotypeModule;
    private readonly IHardwareInfoModule _hardwareInfoModule;
    private readonly INexusDriverManagerModule _nexusDriverManagerModule;
    private readonly string _vendorRootDir;
    private readonly IMultiWindowFlags _multiWindowFlags;

    public NexusRequirementsModule(
        IPhenotypeModule phenotypeModule,
        IHardwareInfoModule hardwareInfoModule,
        INexusDriverManagerModule nexusDriverManagerModule,
        IBattlestarEnvironment battlestarEnvironment,
        IMultiWindowFlags multiWindowFlags)
        : base(null) {
      _phenotypeModule = Require.NotNull(phenotypeModule);
      _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
      _nexusDriverManagerModule = Require.NotNull(nexusDriverManagerModule);
      // Only the vendor root directory is kept from the environment; IsDriverCompatibleAsync
      // passes it to IsDriverCompatible on every check.
      _vendorRootDir = battlestarEnvironment.VendorRootDir;
      _multiWindowFlags = Require.NotNull(multiWindowFlags);
    }

    public async Task<IList<GpuSpec>> GetGpuSpecsAsync() {
      return await WhenActive(_phenotypeModule.FlagsController).
          BlockingReturn(GetGpuSpecsInternal);
    }

    /// <summary>
    /// Produces three specs: RDNA built-in, RDNA bundled and pre-RDNA bundled, with no pre-RDNA
    /// built-in entry. Both RDNA specs share the RDNA deny list, while the pre-RDNA spec uses its
    /// own deny list flag.
    /// </summary>
    private IList<GpuSpec> GetGpuSpecsInternal(
        IPhenotypeFlagsController flagsController) {
      string amdPreRdnaBundledMinVer =
          flagsController.Flags.NexusFeature.
                          NexusAmdPreRdnaBundledMinDriverVersion;
      string amdRdnaBuiltinMinVer =
          flagsController.Flags.NexusFeature.NexusAmdRdnaBuiltInMinDriverVersion;
      string amdRdnaBundledMinVer =
          flagsController.Flags.NexusFeature.NexusAmdRdnaBundledMinDriverVersion;

      _log.Info($"Nexus Minimum Driver Versions required: [",
          $"amd pre rdna bundled = {amdPreRdnaBundledMinVer}, ",
          $"amd rnda bundled = {amdRdnaBundledMinVer}, ",
          $"amd rdna built-in = {amdRdnaBuiltinMinVer}");

      // Version parsing needs two to four numeric components, so a flag value of "22.5" parses but
      // "22", an empty string or null throws; nothing here catches it, so the exception surfaces
      // through GetGpuSpecsAsync and IsDriverCompatibleAsync.
      Version amdPreRdnaBundledMinVersion = new Version(amdPreRdnaBundledMinVer);
      Version amdRdnaBuiltinMinVersion = new Version(amdRdnaBuiltinMinVer);
      Version amdRdnaBundledMinVersion = new Version(amdRdnaBundledMinVer);

      return new List<GpuSpec>{
        new GpuSpec(
            AmdVendorId,
            isBuiltIn: true,
            isRdna: true,
            amdRdnaBuiltinMinVersion,
            new DenyListWithRanges(flagsController.Flags.NexusFeature.
                NexusAmdRdnaDriverVersionDenyList)),
        new GpuSpec(
            AmdVendorId,
            isBuiltIn: false,
            isRdna: true,
            amdRdnaBundledMinVersion,
            new DenyListWithRanges(flagsController.Flags.NexusFeature.
                NexusAmdRdnaDriverVersionDenyList)),
        new GpuSpec(
            AmdVendorId,
            isBuiltIn: false,
            isRdna: false,
            amdPreRdnaBundledMinVersion,
            new DenyListWithRanges(flagsController.Flags.NexusFeature.
                NexusAmdPreRdnaDriverVersionDenyList))
      };
    }

    public async Task<EnabledFlag> GetNexusEnabledAsync(
        GraphicsStackOverrideMode userOverrideMode) {
      return await WhenActive(
              _phenotypeModule.FlagsController,
              _nexusDriverManagerModule.NexusDriverManager).
          BlockingReturn((f, m) => GetNexusEnabledInternal(f, m, userOverrideMode));
    }

    public async Task<bool>
        GetNexusIncompatibleFeaturesPresentAsync(GpuAdapter gpu) {
      return await WhenActive(
                 _phenotypeModule.FlagsController).
             AsyncReturn(
                 (f, _) => GetNexusIncompatibleFeaturesPresentInternalAsync(
                     f, gpu));
    }

    private async Task<bool>
        GetNexusIncompatibleFeaturesPresentInternalAsync(
            IPhenotypeFlagsController flagsController, GpuAdapter gpu) {
      // Only TriTrue counts as WHPX present; TriFalse and any unknown state are treated as WHPX
      // being absent, which is the condition that can make Nexus incompatible.
      TriState whpxPresentState = await _hardwareInfoModule.GetIsWhpxPresentAsync();
      bool isWhpxPresent = whpxPresentState == TriState.TriTrue;
      bool hostCompositionEnabled = await IsHostCompositionEnabledAsync();
      
      bool ghaxmAmdRdnaNexusIsEnabled =
          flagsController.Flags.NexusFeature.EnabledWithGhaxm;
      bool ghaxmAmdPreRdnaNexusIsEnabled =
          flagsController.Flags.NexusFeature.EnableNexusForGhaxmAmdPreRdna;

      // A GPU is flagged only when WHPX is absent and the ghaxm flag for its AMD family is off.
      // For example, an RDNA device with WHPX missing and EnabledWithGhaxm false yields true,
      // while the same device with WHPX present yields false whatever the flags say. A GPU that is
      // neither AMD RDNA nor pre-RDNA yields false.
      bool nexusIncompatibleFeaturesPresent =
          (gpu.IsAmdRdnaDevice && !isWhpxPresent &&
              !ghaxmAmdRdnaNexusIsEnabled) ||
          (gpu.IsAmdPreRdnaDevice && !isWhpxPresent &&
              !ghaxmAmdPreRdnaNexusIsEnabled);
      
      _log.Info($"ghaxm enabled for Nexus experiment settings (",
               $"amd pre rdna = {ghaxmAmdPreRdnaNexusIsEnabled}, ",
               $"amd rnda = {ghaxmAmdRdnaNexusIsEnabled},",
               $"hypervisor is ghaxm = {!isWhpxPresent}");

      _log.Info($"Nexus incompatible features: (multi window  with more than one window=",
               $"host composition={hostCompositionEnabled}), whpx not present = {!isWhpxPresent})");

      return nexusIncompatibleFeaturesPresent;
    }

    /// <summary>
    /// Starts from None and sets one bit per AMD family: RDNA needs only its launch flag, while
    /// pre-RDNA also needs the bundled-driver download flag and the driver manager reporting its
    /// driver ready. Because &amp;&amp; short-circuits, GetDriverReady is called only when both
    /// pre-RDNA flags are on.
    /// </summary>
    private EnabledFlag GetNexusEnabledInternal(
        IPhenotypeFlagsController flagsController,
        INexusDriverManager nexusDriverManager,
        GraphicsStackOverrideMode userOverrideMode) {
      EnabledFlag graphicsStack = EnabledFlag.None;
      bool nexusAmdRdnaFlagIsEnabled =
          flagsController.Flags.NexusFeature.NexusLaunchAmdRdna;
      bool nexusAmdPreRdnaFlagIsEnabled =
          flagsController.Flags.NexusFeature.NexusLaunchAmdPreRdna;
      bool enableAmdPreRdnaBundledDriversDownload =
          flagsController.Flags.NexusFeature.EnableAmdPreRdnaBundledDriversDownload;

      if (nexusAmdRdnaFlagIsEnabled) {
        graphicsStack |= EnabledFlag.AmdRdna;
      }

      if (nexusAmdPreRdnaFlagIsEnabled &&
          enableAmdPreRdnaBundledDriversDownload &&
          nexusDriverManager.GetDriverReady()) {
        graphicsStack |= EnabledFlag.AmdPreRdna;
      }

      // user override
      if (userOverrideMode == GraphicsStackOverrideMode.NexusEnabled) {
        // The override replaces the flag-derived bits rather than adding to them, so forcing Nexus
        // yields AllVendors even when every experiment flag is off or the pre-RDNA driver is not
        // ready. Any other override mode leaves the flag-derived value unchanged.
        graphicsStack = EnabledFlag.AllVendors;
      }

      _log.Info($"Nexus enabled for {graphicsStack}; experiment settings (",
          $"amd pre rdna = {nexusAmdPreRdnaFlagIsEnabled}, ",
          $"amd rnda = {nexusAmdRdnaFlagIsEnabled}).",
          $"nexus override ({userOverrideMode == GraphicsStackOverrideMode.NexusEnabled})");

      return graphicsStack;
    }

    public async Task<bool> IsHostCompositionEnabledAsync() {
      return await WhenActive(
                 _phenotypeModule.FlagsController).
             BlockingReturn(
                 f => f.Flags.NexusFeature.EnableHostComposition);
    }

    /// <summary>
    /// Fetches the specs again on every call, so each check uses the current minimum versions and
    /// deny lists from the flags.
    /// </summary>
    public async Task<bool> IsDriverCompatibleAsync(GpuAdapter gpuAdapter,
        MatchLevel matchLevel) {
      IList<GpuSpec> supportedGpuSpecs = await GetGpuSpecsAsync();
      return IsDriverCompatible(
          gpuAdapter,
          supportedGpuSpecs,
          _vendorRootDir,
          matchLevel,
          false);
    }

    public async Task<bool> ShouldLogNexusEligibilityTestCodeAsync() {
      return await WhenActive(
                 _phenotypeModule.FlagsController).
             BlockingReturn(
                 f => f.Flags.NexusFeature.ShouldLogNexusEligibilityTestCode);
    }
  }
}
