namespace Google.Hpe.Service.Launch;

/// <summary>
/// Describes the contract of a command dispatcher.
/// </summary>
public interface ICommandDispatcher
{
    /// <summary>
    /// Dispatches the command from the launch args to the stage manager.
    /// </summary>
    /// <param name="launchArgs">Launch args to use.</param>
    /// <param name="stageManager">Stage manager to receive command.</param>
    void DispatchCommand(LaunchArgs launchArgs, IStageManager stageManager);
}
