using System;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator {
    /// <summary>
    /// This class handles the operation for KiwiEmulatorMemoryPolicy class.
    /// </summary>
    public class StaticKiwiEmulatorMemoryPolicy : KiwiEmulatorMemoryPolicyBase {
      private static readonly Logger _log = Logger.ForEnclosingType();
      private readonly IHardwareProvider _hardwareProvider;

      /// <summary>
      /// Whether the guest RAM may be expanded beyond the required size.
      /// </summary>
      public bool AutoExpandRam { get; set; } = true;
  
      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="hardwareProvider">Provides information about the host hardware.</param>
      /// <param name="memoryConfiguration">Memory policy configuration holding the maximum and required guest memory, in MiB.</param>
      public StaticKiwiEmulatorMemoryPolicy(IHardwareProvider hardwareProvider,
          KiwiEmulatorMemoryConfiguration memoryConfiguration) : base(maximumGuestMemoryMb: memoryConfiguration.MaximumGuestMemoryMb,  requiredGuestRamMb: memoryConfiguration.RequiredGuestRamMb) {
        _hardwareProvider = Require.NotNull(hardwareProvider);
      }

      /// <inheritdoc/>
      public override int? EmulatorRamChunkSizeMb => null;
  
      /// <inheritdoc/>
      public override event EventHandler<MemoryRecommendationArgs> MemoryRecommendationChanged;
  
      /// <inheritdoc/>
      public override void EnterMinimumMemoryMode() {
        // No-op implementation for this memory policy type.
      }
  
      /// <inheritdoc/>
      public override void ExitMinimumMemoryMode() {
        // No-op implementation for this memory policy type.
      }

      /// <inheritdoc/>
      public override MemoryRecommendation GetMemoryRecommendation() {
        var ret = MemoryRecommendation.InitMemoryRecommendation(_hardwareProvider, RequiredEmulatorRamMb, MaximumGuestMemoryMb);  
        LogMemoryDetails(ret, _log);
        // With expansion off, both the recommended and maximum sizes are pinned to the required
        // size, ignoring the host's memory.
        if (!AutoExpandRam) {
          _log.Info($"Automatic RAM expansion disabled, using default: {RequiredEmulatorRamMb} MiB");
          ret.RecommendedRamMb = RequiredEmulatorRamMb;
          ret.RecommendedMaxRamMb = RequiredEmulatorRamMb;
          return ret;
        }

        MaybeExpandRamAllocation(ret);
  
        return ret;
      }

      /// <summary>
      /// We want the system to have up to 25% of its memory left over free, but definitely no less than
      /// other software running at a 1GB budget.
      /// We target AvailableVirtualMemory for guest memory calculations as it may decrease
      /// if History Engine or other processes are running, and this indicates to the host they don't need
      /// memory back. It is possible for the host to also free memory in other ways such as clearing caches.
      /// This may cause bugs if other processes consume extra memory and returns from these calculations go down
      /// instead of stay the same.
      /// If the system overall begins to have problems releasing memory despite this system, the next
      /// update we should do it consider TotalPhysicalMemory and subtract memory already in Kiwi emulator.
      ///
      /// Modifies <see paramref="recommendation" />
      ///
      /// Assumes <paramref name="recommendation"/> if currently configured to the required RAM size.
      /// </summary>
      /// <param name="recommendation">Information about the host machine's memory.</param>
      private void MaybeExpandRamAllocation(MemoryRecommendation recommendation) {
        int minimumBufferMb = ComputeMinimumBuffer(recommendation.TotalPhysicalRamMb);
        // Takes the smaller of total and available RAM, then reserves the buffer. For example,
        // 16384 MiB total, 10240 MiB available and a 1024 MiB buffer leave 9216 MiB for the guest.
        int availableRamMb = Math.Min(recommendation.TotalPhysicalRamMb, recommendation.AvailableRamMb) - minimumBufferMb;
        if (recommendation.AvailableRamMb < recommendation.TotalPhysicalRamMb) {
          _log.Warn($"Targeting AvailableVirtualMemory for guest memory calculation.",
              $"This may indicate high memory usage on the host");
        }

        // Ensure we have enough memory to launch the VM at all.
        // This would only happen on systems with a lot less RAM than expected.
        if (availableRamMb < recommendation.RequiredRamMb) {
          _log.Error($"Unable to reserve minimum RAM size due to lack of system resources");
          return;
        }
  
        // Rounds down to a whole GiB, but never below the required size. For example, 9500 MiB
        // becomes 9216 MiB, and 3000 MiB with 4096 required stays at 4096.
        int guestRamMb = Math.Max((availableRamMb / 1024) * 1024, RequiredEmulatorRamMb);
        // The cap is applied after the floor, so a small cap can push the result below the
        // required size.
        guestRamMb = Math.Min(guestRamMb, ComputeMemoryCap(recommendation.TotalPhysicalRamMb));
  
        // The recommended and maximum sizes are kept equal, so this policy never leaves room for
        // the guest to grow.
        recommendation.RecommendedRamMb = guestRamMb;
        recommendation.RecommendedMaxRamMb = guestRamMb;
      }
  
      /// <summary>
      /// Caps the guest at three quarters of physical RAM or the configured maximum, whichever is
      /// smaller. For example, 16384 MiB total gives 12288 MiB unless the maximum is lower.
      /// </summary>
      private int ComputeMemoryCap(int totalPhysicalRamMb) {
        return Math.Min((int)(totalPhysicalRamMb * 0.75), MaximumGuestMemoryMb);
      }
    }
}
