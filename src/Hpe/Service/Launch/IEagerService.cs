namespace Google.Hpe.Service.Launch;

/// <summary>
/// Describes a service whose initialization is eager, i.e. it starts eagerly.
/// </summary>
/// <typeparam name="TProgramStageScope">The basic program stage required for emulator compatibility to start.</typeparam>
public interface IEagerService<TProgramStageScope>
{
    /// <summary>
    /// Starts the eager service. This method should return (almost) immediately while asynchronous operations
    /// are started. Do not await or block in this method.
    /// Throwing from this method is undefined.
    /// </summary>
    void Start();
}
