/*
 * Fills the scalar fields of the session info: experiment token, graphics stack, hypervisor,
 * machine tier, device compatibility and install variant. It reads each value synchronously from
 * the current state of an injected controller or module. Module enums are translated into the
 * feedback proto enums by three static mappers, which fall back to Unknown for null or unmatched
 * input. No file is written, and the returned task is already complete.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;


namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
  public class SessionInfoCollector : ILogFilesCollector
  {
    private readonly IPhenotypeFlagsController _phenotypeFlagsController;
    private readonly IHypervisorController _hypervisorController;
    private readonly ISystemCompatibilityModule _systemCompatibilityModule;
    private readonly IEmulatorModule _emulatorModule;
    private readonly IBattlestarEnvironment _battlestarEnvironment;

    private static readonly Logger _log = Logger.ForEnclosingType();

    public SessionInfoCollector(
        IPhenotypeFlagsController phenotypeFlagsController,
        IHypervisorController hypervisorController,
        ISystemCompatibilityModule systemCompatibilityModule,
        IEmulatorModule emulatorModule,
        IBattlestarEnvironment battlestarEnvironment)
    {
      _phenotypeFlagsController = Require.NotNull(phenotypeFlagsController);
      _hypervisorController = Require.NotNull(hypervisorController);
      _systemCompatibilityModule = Require.NotNull(systemCompatibilityModule);
      _emulatorModule = Require.NotNull(emulatorModule);
      _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
    }

    public void Initialize()
    {
    }

    public void Dispose()
    {
    }

    public Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory,
        SessionDependentOutput sessionDependentOutput, CancellationToken cancellationToken)
    {
      // Fields are set directly on the shared SessionInfo object that the other collectors also
      // populate.
      SessionInfo sessionInfo = sessionDependentOutput.SessionInfo;

      _log.Info($"Collecting session info...");

      var experimentToken = _phenotypeFlagsController.ExperimentToken;
      // A null or empty token leaves whatever value the field already holds.
      if (!string.IsNullOrEmpty(experimentToken))
      {
        sessionInfo.ExperimentToken = experimentToken;
      }

      // When the emulator is not running, or has no launch config, the null-conditional chain
      // yields null, which maps to Unknown.
      sessionInfo.GraphicsStack = ToFeedbackGraphicsStack(
          _emulatorModule.ObservableEmulatorState.GetCurrentState().Running?.LaunchConfig?.GraphicsStack);
      sessionInfo.Hypervisor = ToFeedbackHypervisor(_hypervisorController.EnabledHypervisorType);

      SystemCompatibilityResult systemCompatibility =
          _systemCompatibilityModule.ObservableSystemCompatibilityState.GetCurrentState();
      // A missing assessment or tier propagates null through the chain and maps to Unknown.
      sessionInfo.MachineTier = ToFeedbackMachineTier(systemCompatibility.Assessment?.MachineTier?.MachineTier);
      // Compatibility is reported independently of the tier, so a device can be incompatible yet
      // still have a tier.
      sessionInfo.DeviceCompatible = systemCompatibility.IsSuccessful();

      sessionInfo.InstallVariant = _battlestarEnvironment.GetCurrentVariant();

      return Task.CompletedTask;
    }

    /// <summary>
    /// Maps the emulator's graphics stack to the feedback enum; Gl becomes Opengl and Vk becomes
    /// Vulkan. Null and any value without a case fall through to the final Unknown.
    /// </summary>
    private static GraphicsStack ToFeedbackGraphicsStack(LaunchConfiguration.Types.GraphicsStack? graphics)
    {
      if (graphics != null)
      {
        switch (graphics)
        {
          case LaunchConfiguration.Types.GraphicsStack.Unknown:
            return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GraphicsStack.Unknown;
          case LaunchConfiguration.Types.GraphicsStack.Dx:
            return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GraphicsStack.Dx;
          case LaunchConfiguration.Types.GraphicsStack.Gl:
            return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GraphicsStack.Opengl;
          case LaunchConfiguration.Types.GraphicsStack.Vk:
            return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GraphicsStack.Vulkan;
        }
      }

      return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GraphicsStack.Unknown;
    }

    /// <summary>
    /// HypervisorType.None is reported as Unknown because the feedback enum has no separate "none"
    /// value here. Any unlisted type also becomes Unknown.
    /// </summary>
    private static Google.Play.Gateway.Adapter.Battlestar.V1.Proto.Hypervisor ToFeedbackHypervisor(HypervisorType hypervisor)
    {
      switch (hypervisor)
      {
        case HypervisorType.None:
          return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.Hypervisor.Unknown;
        case HypervisorType.HyperV:
          return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.Hypervisor.Hyperv;
        case HypervisorType.Whpx:
          return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.Hypervisor.Whpx;
        case HypervisorType.Haxm:
          return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.Hypervisor.Haxm;
        default:
          return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.Hypervisor.Unknown;
      }
    }

    /// <summary>
    /// Tiers 1 to 4 map one to one. Null, Tier.Unknown and any other value yield Unknown.
    /// </summary>
    private static Google.Play.Gateway.Adapter.Battlestar.V1.Proto.MachineTier ToFeedbackMachineTier(Tier? tier)
    {
      if (tier != null)
      {
        switch (tier)
        {
          case Tier.Unknown:
            return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.MachineTier.Unknown;
          case Tier.Tier1:
            return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.MachineTier.Tier1;
          case Tier.Tier2:
            return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.MachineTier.Tier2;
          case Tier.Tier3:
            return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.MachineTier.Tier3;
          case Tier.Tier4:
            return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.MachineTier.Tier4;
        }
      }

      return Google.Play.Gateway.Adapter.Battlestar.V1.Proto.MachineTier.Unknown;
    }
  }
}
