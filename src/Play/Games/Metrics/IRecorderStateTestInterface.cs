using System.Threading.Tasks;

namespace Google.Play.Games.Metrics;

/// <summary>
/// Test hooks of the recorder state.
/// </summary>
public interface IRecorderStateTestInterface
{
    /// <summary>
    /// Waits until no merge is pending; true when there was pending work to wait for, so that
    /// callers loop until a pass finds none.
    /// </summary>
    Task<bool> WaitUntilIdleAsync();
}
