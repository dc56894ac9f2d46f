using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Runtime;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// Starts, stops, suspends and resumes the emulator, and hands out the scope in which it is ready
/// to take requests.
/// </summary>
public interface IEmulatorController
{
    /// <summary>
    /// Starts the emulator, showing its window when <paramref name="show"/> is set.
    /// </summary>
    /// <returns>Whether the emulator was started; false while the app shuts down or the system
    /// can't run the emulator.</returns>
    Task<bool> StartEmulatorAsync(bool show);

    /// <summary>
    /// Stops the emulator for the given reason.
    /// </summary>
    /// <returns>Whether the emulator was stopped; false before the controller is initialized.</returns>
    Task<bool> StopEmulatorAsync(Stopping.Types.StoppingReason stoppingReason);

    /// <summary>
    /// Starts or stops the emulator as the program's lifecycle stage asks for.
    /// </summary>
    Task SetLifecycleStageAsync(RuntimeModuleState.Types.LifecycleStage lifecycleStage);

    /// <summary>
    /// Marks the user data and its encryption key for deletion.
    /// </summary>
    Task CleanUpUserDataAsync(IAccessTokenProvider accessTokenProvider);

    /// <summary>
    /// The scope in which the running emulator takes requests; invalidated while it doesn't run.
    /// </summary>
    Scoped<IEmulatorReadyController> GetEmulatorReadyScope();

    /// <summary>
    /// Waits until <see cref="GetEmulatorReadyScope"/> returns an available scope.
    /// </summary>
    Task WaitUntilEmulatorReadyScopeAvailableAsync(CancellationToken cancellationToken);
}
