/*
 * Maps each runtime lifecycle stage to an emulator action: stopping it with a stage-specific
 * reason, moving the guest into or out of minimum-memory mode, or auto-starting it in the
 * background. The start and stop actions are delegates supplied when the nested Factory creates
 * the handler, and the Factory also supplies the clock. Memory-mode changes go to the module's
 * controller through WhenActive. The only mutable state is the next allowed auto-start time, which
 * enforces a cooldown between successful auto-starts.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.Emulator {

  /// <summary>
  /// Handles emulator state changes based on <see cref="RuntimeModuleState.Types.LifecycleStage" />.
  /// </summary>
  public sealed class EmulatorLifecycleStageHandler : ScopeHosted {

    /// <summary>
    /// Cooldown after a successful auto-start; for example, a start that completes at 12:00:00
    /// blocks further auto-starts until 12:00:10.
    /// </summary>
    private static readonly TimeSpan _emulatorAutoStartCooldownDelay = TimeSpan.FromSeconds(10);
    private static readonly Logger _log = Logger.ForEnclosingType();
    private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
    private readonly IClock _clock;
    private readonly Func<Task> _startEmulatorAsync;
    private readonly Func<StoppingReason, Task> _stopEmulatorAsync;

    /// <summary>
    /// Begins at default(DateTimeOffset), the minimum value, so the first Dormant auto-start is
    /// never held back by the cooldown.
    /// </summary>
    private DateTimeOffset NextAllowedEmulatorAutoStartTime { get; set; }

    [AutoFactory]
    private EmulatorLifecycleStageHandler([Injected] IClock clock, IKiwiEmulatorModule kiwiEmulatorModule,
        Func<Task> startEmulatorAsync, Func<StoppingReason, Task> stopEmulatorAsync) {
      _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
      _clock = Require.NotNull(clock);
      _startEmulatorAsync = Require.NotNull(startEmulatorAsync);
      _stopEmulatorAsync = Require.NotNull(stopEmulatorAsync);
    }

    public async Task HandleLifecycleStageAsync(RuntimeModuleState.Types.LifecycleStage lifecycleStage,
        EmulatorState emulatorState, bool canStartEmulator) {
      switch (lifecycleStage) {
        case RuntimeModuleState.Types.LifecycleStage.SessionLoggedOff: {
          await _stopEmulatorAsync(StoppingReason.LoggedOff);
          break;
        }
        case RuntimeModuleState.Types.LifecycleStage.Idle: {
          await ExitMinimumMemoryModeAsync();
          break;
        }
        case RuntimeModuleState.Types.LifecycleStage.Dormant: {
          await ExitMinimumMemoryModeAsync();
          // Auto-start needs both a stopped emulator and the caller's permission; the
          // minimum-memory exit above runs either way.
          if (emulatorState.IsNotRunning() && canStartEmulator) {
            if (_clock.UtcNow >= NextAllowedEmulatorAutoStartTime) {
              _log.Info($"auto-starting emulator in background as user is active.");
              try {
                await _startEmulatorAsync();
                // The cooldown is measured from when the start finishes, not from when it began. A
                // failed start skips this line, so the next Dormant stage may retry at once.
                NextAllowedEmulatorAutoStartTime = _clock.UtcNow + _emulatorAutoStartCooldownDelay;
              } catch {
                _log.Warn($"unable to auto-start emulator.");
              }
            } else {
              _log.Info($"not auto-starting emulator as cooldown has not expired.");
            }
          }
          break;
        }
        case RuntimeModuleState.Types.LifecycleStage.Active:
        case RuntimeModuleState.Types.LifecycleStage.Launching: {
          // Active and Launching restore the Active guest mode, while Idle and Dormant use the
          // default Background mode.
          await ExitMinimumMemoryModeAsync(GuestMode.Active);
          break;
        }
        case RuntimeModuleState.Types.LifecycleStage.Paused: {
          await _stopEmulatorAsync(StoppingReason.DowngradeService);
          break;
        }
        case RuntimeModuleState.Types.LifecycleStage.Shutdown: {
          await _stopEmulatorAsync(StoppingReason.Shutdown);
          break;
        }
        case RuntimeModuleState.Types.LifecycleStage.PreparingToSleep: {
          await EnterMinimumMemoryModeAsync();
          break;
        }
        default: {
          _log.Error($"Unknown lifecycle stage specified: {lifecycleStage}");
          break;
        }
      }
    }

    private async Task EnterMinimumMemoryModeAsync() {
      // The guest mode used here is MinimumMemoryOnSleep, which only the PreparingToSleep stage
      // requests; the lambda ignores its second argument.
      await WhenActive(_kiwiEmulatorModule.Controller).AsyncCall(
          (c, _) => c.EnterMinimumMemoryModeAsync(GuestMode.MinimumMemoryOnSleep));
    }

    private async Task ExitMinimumMemoryModeAsync(GuestMode guestMode = GuestMode.Background) {
      await WhenActive(_kiwiEmulatorModule.Controller).AsyncCall((c, _) => c.ExitMinimumMemoryModeAsync(guestMode));
    }

    public class Factory {

      private readonly IClock _clock;

      public Factory(IClock clock) {
        _clock = clock;
      }

      /// <summary>
      /// Callers provide the module and both delegates, and the factory adds its own injected
      /// clock.
      /// </summary>
      public EmulatorLifecycleStageHandler Create(IKiwiEmulatorModule kiwiEmulatorModule, Func<Task> startEmulatorAsync,
          Func<StoppingReason, Task> stopEmulatorAsync) {
        return new EmulatorLifecycleStageHandler(_clock, kiwiEmulatorModule, startEmulatorAsync,
            stopEmulatorAsync);
      }
    }
  }
}
