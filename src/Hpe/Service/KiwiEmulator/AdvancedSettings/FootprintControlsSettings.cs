/*
 * Picks the virtual CPU count and guest memory limit for the emulator VM from the host's logical
 * core count, its RAM and the chosen VM shape. GetEffectiveShape reads the footprint-control
 * experiment flag and the runtime settings' current shape. GetVmShapeConfig then maps host cores
 * and RAM to tiers, looks up a fixed per-shape table and caps vCPUs at one less than the host's
 * logical cores. When the flag is off, the flag-supplied maximums replace the table.
 * IsFootprintControlSupported and IsShapeSupported use the same tier thresholds to decide which
 * shapes a host may offer.
 */
using System;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.KiwiEmulator.AdvancedSettings
{
   /// <summary>
   /// Holds no mutable state: only the injected runtime settings module is per instance, and all
   /// shape tables and thresholds are static.
   /// </summary>
   public class FootprintControlsSettings : IFootprintControlsSettings
   {
      private readonly IRuntimeSettingsModule _runtimeSettingsModule;

      // 1024 MB = 1GB
      private const int SixGb = 6 * 1024;
      private const int EightGb = 8 * 1024;
      private const int TenGb = 10 * 1024;
      private const int SixteenGb = 16 * 1024;

      private static readonly Logger _log = Logger.ForEnclosingType();

      // mapping Cpu count (vcpus) and guest memory.(Ram)
      private static readonly IFootprintControlsSettings.VmShapeConfig _efficiencyConfig = new(
         vcpu: 4, memoryMb: SixGb);
      /// <summary>
      /// Within each shape, vCPU depends only on the CPU tier and memory only on the RAM tier, e.g.
      /// every Balanced Ultra entry is 10 GB whatever the CPU tier. The fallback in
      /// GetShapeConfigForTiers relies on this.
      /// </summary>
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedHighUltraConfig = new(
         vcpu: 8, memoryMb: TenGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedHighHighConfig = new(
         vcpu: 8, memoryMb: EightGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedHighMediumConfig = new(
         vcpu: 8, memoryMb: SixGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedHighLowConfig = new(
         vcpu: 8, memoryMb: SixGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedMediumUltraConfig = new(
         vcpu: 6, memoryMb: TenGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedMediumHighConfig = new(
         vcpu: 6, memoryMb: EightGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedMediumMediumConfig = new(
         vcpu: 6, memoryMb: SixGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedMediumLowConfig = new(
         vcpu: 6, memoryMb: SixGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedLowUltraConfig = new(
         vcpu: 6, memoryMb: TenGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedLowHighConfig = new(
         vcpu: 6, memoryMb: EightGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedLowMediumConfig = new(
         vcpu: 6, memoryMb: SixGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _balancedLowLowConfig = new(
         vcpu: 6, memoryMb: SixGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceHighUltraConfig = new(
         vcpu: 10, memoryMb: SixteenGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceHighHighConfig = new(
         vcpu: 10, memoryMb: TenGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceHighMediumConfig = new(
         vcpu: 10, memoryMb: EightGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceHighLowConfig = new(
         vcpu: 10, memoryMb: SixGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceMediumUltraConfig = new (
         vcpu: 8, memoryMb: SixteenGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceMediumHighConfig = new (
         vcpu: 8, memoryMb: TenGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceMediumMediumConfig = new (
         vcpu: 8, memoryMb: EightGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceMediumLowConfig = new (
         vcpu: 8, memoryMb: SixGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceLowUltraConfig = new (
         vcpu: 6, memoryMb: SixteenGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceLowHighConfig = new (
         vcpu: 6, memoryMb: TenGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceLowMediumConfig = new (
         vcpu: 6, memoryMb: EightGb);
      private static readonly IFootprintControlsSettings.VmShapeConfig _performanceLowLowConfig = new (
         vcpu: 6, memoryMb: SixGb);
      /// <summary>
      /// Returned by every unmatched switch arm; its values equal the efficiency shape's.
      /// </summary>
      private static readonly IFootprintControlsSettings.VmShapeConfig _defaultConfig = new(
         vcpu: 4, memoryMb: SixGb);

      // CPU core count thresholds
      private const int CpuThresholdHigh = 17;   // >= 17 cores
      /// <summary>
      /// These are compared against the host's full logical core count, not the reduced count used
      /// later to cap vCPUs.
      /// </summary>
      private const int CpuThresholdMedium = 9;  // >= 9 cores
      private const int CpuThresholdLow = 7;     // >= 7 cores

      // RAM thresholds (in MB) - Ultra >= 32GB
      private const int RamThresholdUltraMb = 32 * 1024;    // 32GB
      /// <summary>
      /// The extra 1 MB makes a host with exactly 16384 MB fall to Medium, not High, and one with
      /// exactly 8192 MB (line below) fall to Low.
      /// </summary>
      private const int RamThresholdHighMb = 16 * 1024 + 1; // 16GB + 1MB (> 16GB but < 32GB)
      private const int RamThresholdMediumMb = 8 * 1024+ 1; // 8GB + 1MB (> 8GB but <= 16GB)
      private const int RamThresholdLowMb = 6 * 1024;       // 6GB+ (>= 6GB but <= 8GB)

      public FootprintControlsSettings(IRuntimeSettingsModule runtimeSettingsModule)
      {
         _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
      }

      /// <summary>
      /// Resolves the shape first, because an Unknown shape skips the tier tables entirely.
      /// </summary>
      public IFootprintControlsSettings.VmShapeConfig GetVmShapeConfig(IHardwareProvider hardwareProvider, ExperimentFlagSnapshot experimentFlagSnapshot)
      {
         // Use the current runtime shape for footprint control calculations
         var shapeForFootprintControl = GetEffectiveShape(experimentFlagSnapshot);
         // Leaves one logical core to the host, with a floor of 1 so a single-core host still gets
         // one vCPU; 12 logical cores give 11.
         var availableCores = Math.Max(hardwareProvider.LogicalCoreCount - 1, 1);

         // Unknown comes from GetEffectiveShape when footprint control is disabled. A positive
         // MaximumCpuCount from the flags is capped at availableCores, otherwise availableCores is
         // used as is. Memory is MaximumGuestMemoryMb, or 0 when that part of the snapshot is
         // null.
         if (shapeForFootprintControl == VmShape.Unknown)
         {
            return new IFootprintControlsSettings.VmShapeConfig(
                experimentFlagSnapshot?.Features?.KiwiEmulatorFeature?.MaximumCpuCount > 0 ?
                    Math.Min(experimentFlagSnapshot.Features.KiwiEmulatorFeature.MaximumCpuCount, availableCores) :
                    availableCores,
                experimentFlagSnapshot?.Features?.KiwiEmulatorFeature?.MaximumGuestMemoryMb ?? 0);
         }

         // Example: 16 logical cores and 32768 MB give CPU tier Medium and RAM tier Ultra, so
         // Performance maps to 8 vCPU and 16 GB.
         var cpuTier = GetCpuTier(hardwareProvider.LogicalCoreCount);
         var ramTier = GetRamTier(hardwareProvider.RamSizeMb);
         var shapeConfig = GetShapeConfigForTiers(shapeForFootprintControl, cpuTier, ramTier, hardwareProvider);
         // Keeps the table value no higher than what the host can spare; with 9 logical cores
         // Performance gives table 8 and available 8, so 8.
         var vcpu = Math.Min(shapeConfig.Vcpu, availableCores);

         _log.Debug($"Max limit for maximumGuestMemoryMb : {shapeConfig.MemoryMb}");
         _log.Debug($"Number of vcpus : {vcpu}");

         return new IFootprintControlsSettings.VmShapeConfig(vcpu, shapeConfig.MemoryMb);
      }

      /// <summary>
      /// Maps a shape and a pair of tiers to a table entry; any shape other than the three handled
      /// falls to the default config.
      /// </summary>
      private static IFootprintControlsSettings.VmShapeConfig GetShapeConfigForTiers(VmShape shape, CpuTier cpuTier, RamTier ramTier, IHardwareProvider hardwareProvider)
      {
         // When either tier is Unsupported, each resource is resolved on its own. An Unsupported
         // CPU takes logical cores minus one (at least 1), and an Unsupported RAM takes all host
         // RAM. A supported tier is looked up by pairing it with Low for the other resource. Both
         // recursive calls pass supported tiers only, so recursion stops after one level. Example:
         // Balanced with 4 cores and 12288 MB gives 3 vCPU and the Low/Medium memory of 6 GB.
         if (cpuTier == CpuTier.Unsupported || ramTier == RamTier.Unsupported)
         {
            return new IFootprintControlsSettings.VmShapeConfig(
                cpuTier == CpuTier.Unsupported ? Math.Max(hardwareProvider.LogicalCoreCount - 1, 1) :
                    GetShapeConfigForTiers(shape, cpuTier, RamTier.Low, hardwareProvider).Vcpu,
                ramTier == RamTier.Unsupported ? hardwareProvider.RamSizeMb :
                    GetShapeConfigForTiers(shape, CpuTier.Low, ramTier, hardwareProvider).MemoryMb);
         }

         // Efficiency yields 4 vCPU and 6 GB for every supported tier pair.
         return shape switch
         {
            VmShape.Efficiency => cpuTier switch
            {
               CpuTier.High => ramTier switch
               {
                  RamTier.Ultra => _efficiencyConfig,
                  RamTier.High => _efficiencyConfig,
                  RamTier.Medium => _efficiencyConfig,
                  RamTier.Low => _efficiencyConfig,
                  _ => _defaultConfig
               },
               CpuTier.Medium => ramTier switch
               {
                  RamTier.Ultra => _efficiencyConfig,
                  RamTier.High => _efficiencyConfig,
                  RamTier.Medium => _efficiencyConfig,
                  RamTier.Low => _efficiencyConfig,
                  _ => _defaultConfig
               },
               CpuTier.Low => ramTier switch
               {
                  RamTier.Ultra => _efficiencyConfig,
                  RamTier.High => _efficiencyConfig,
                  RamTier.Medium => _efficiencyConfig,
                  RamTier.Low => _efficiencyConfig,
                  _ => _defaultConfig
               },
               _ => _defaultConfig
            },
            VmShape.Balanced => cpuTier switch
            {
               CpuTier.High => ramTier switch
               {
                  RamTier.Ultra => _balancedHighUltraConfig,
                  RamTier.High => _balancedHighHighConfig,
                  RamTier.Medium => _balancedHighMediumConfig,
                  RamTier.Low => _balancedHighLowConfig,
                  _ => _defaultConfig
               },
               CpuTier.Medium => ramTier switch
               {
                  RamTier.Ultra => _balancedMediumUltraConfig,
                  RamTier.High => _balancedMediumHighConfig,
                  RamTier.Medium => _balancedMediumMediumConfig,
                  RamTier.Low => _balancedMediumLowConfig,
                  _ => _defaultConfig
               },
               CpuTier.Low => ramTier switch
               {
                  RamTier.Ultra => _balancedLowUltraConfig,
                  RamTier.High => _balancedLowHighConfig,
                  RamTier.Medium => _balancedLowMediumConfig,
                  RamTier.Low => _balancedLowLowConfig,
                  _ => _defaultConfig
               },
               _ => _defaultConfig
            },
            VmShape.Performance => cpuTier switch
            {
               CpuTier.High => ramTier switch
               {
                  RamTier.Ultra => _performanceHighUltraConfig,
                  RamTier.High => _performanceHighHighConfig,
                  RamTier.Medium => _performanceHighMediumConfig,
                  RamTier.Low => _performanceHighLowConfig,
                  _ => _defaultConfig,
               },
               CpuTier.Medium => ramTier switch
               {
                  RamTier.Ultra => _performanceMediumUltraConfig,
                  RamTier.High => _performanceMediumHighConfig,
                  RamTier.Medium => _performanceMediumMediumConfig,
                  RamTier.Low => _performanceMediumLowConfig,
                  _ => _defaultConfig,
               },
               CpuTier.Low => ramTier switch
               {
                  RamTier.Ultra => _performanceLowUltraConfig,
                  RamTier.High => _performanceLowHighConfig,
                  RamTier.Medium => _performanceLowMediumConfig,
                  RamTier.Low => _performanceLowLowConfig,
                  _ => _defaultConfig,
               },
               _ => _defaultConfig,
            },
            _ => _defaultConfig,
         };
      }


      /// <summary>
      /// A shape is offered only if the host passes the general footprint check first.
      /// </summary>
      public bool IsShapeSupported(VmShape shape, IHardwareProvider hardwareProvider)
      {
         if (!IsFootprintControlSupported(hardwareProvider))
         {
            return false;
         }

         // Relies on the enums' numeric order, so Performance needs at least 9 logical cores and
         // at least 8193 MB. A host with 8 cores and 64 GB is rejected because its CPU tier is
         // Low.
         if (shape == VmShape.Performance)
         {
            var cpuTier = GetCpuTier(hardwareProvider.LogicalCoreCount);
            var ramTier = GetRamTier(hardwareProvider.RamSizeMb);

            // Performance shape is supported only when CPU tier and RAM tier are both above Low
            return cpuTier > CpuTier.Low && ramTier > RamTier.Low;
         }

         return true;
      }

      /// <summary>
      /// A null provider counts as unsupported rather than throwing.
      /// </summary>
      public bool IsFootprintControlSupported(IHardwareProvider hardwareProvider)
      {
         if (hardwareProvider == null)
         {
            return false;
         }

         // Either resource alone suffices (7 or more cores, or 6144 MB or more of RAM). A
         // supported host may therefore still have one Unsupported tier, which
         // GetShapeConfigForTiers handles.
         return hardwareProvider.LogicalCoreCount >= CpuThresholdLow || hardwareProvider.RamSizeMb >= SixGb;
      }

      /// <summary>
      /// Reads the flag through Features and PerformanceCenterFeature without null checks, so the
      /// snapshot and those members must be present.
      /// </summary>
      public VmShape GetEffectiveShape(ExperimentFlagSnapshot experimentFlagSnapshot)
      {
         var isFootprintControlEnabled = experimentFlagSnapshot.Features.PerformanceCenterFeature.EnableFootprintControl;

         // Unknown here is what makes GetVmShapeConfig use the flag-supplied limits instead of the
         // tier tables.
         if(!isFootprintControlEnabled) return VmShape.Unknown;

         // return current shape if it's not Unknown, otherwise return default shape
         var currentShape = _runtimeSettingsModule.CurrentVmShape;
         // A stored shape is used as is; when the runtime settings hold Unknown, Balanced is
         // returned instead.
         if (currentShape != VmShape.Unknown) return currentShape;

         return VmShape.Balanced;
      }

      /// <summary>
      /// Values rise with capability so IsShapeSupported can compare tiers with greater-than;
      /// Unsupported is 0, below Low.
      /// </summary>
      internal enum CpuTier
      {
         Unsupported = 0,
         Low = 1,
         Medium = 2,
         High = 3
      }

      /// <summary>
      /// Arms are tested top to bottom and the first match wins: 17 or more is High, 12 is Medium,
      /// 7 is Low and 6 is Unsupported.
      /// </summary>
      internal static CpuTier GetCpuTier(int logicalCores)
      {
         return logicalCores switch
         {
            >= CpuThresholdHigh => CpuTier.High,
            >= CpuThresholdMedium => CpuTier.Medium,
            >= CpuThresholdLow => CpuTier.Low,
            _ => CpuTier.Unsupported
         };
      }

      /// <summary>
      /// Ordered the same way as CpuTier, with one extra step, Ultra, for 32 GB and up.
      /// </summary>
      internal enum RamTier
      {
         Unsupported = 0,
         Low = 1,
         Medium = 2,
         High = 3,
         Ultra = 4
      }

      /// <summary>
      /// First matching arm wins: 32768 MB is Ultra, 20000 MB is High, 12288 MB is Medium, 8192 MB
      /// is Low and 5000 MB is Unsupported.
      /// </summary>
      internal static RamTier GetRamTier(int ramMb)
      {
         return ramMb switch
         {
            >= RamThresholdUltraMb => RamTier.Ultra,
            >= RamThresholdHighMb => RamTier.High,
            >= RamThresholdMediumMb => RamTier.Medium,
            >= RamThresholdLowMb => RamTier.Low,
            _ => RamTier.Unsupported
         };
      }
   }
}
