using Google.Hpe.Service.Feedback.LogFilesCollectors;
using Google.Hpe.Utils;

namespace Google.Play.Games.Feedback.LogFilesCollectors;

/// <summary>
/// The report fields the collectors of one feedback session fill. Collectors run concurrently,
/// so <see cref="SessionInfo"/> is changed only under <see cref="SessionInfoMutex"/>.
/// </summary>
public class SessionDependentOutput
{
    /// <summary>Facts about the running session.</summary>
    public SessionInfo SessionInfo { get; } = new SessionInfo();

    /// <summary>Guards <see cref="SessionInfo"/>.</summary>
    public Mutex SessionInfoMutex { get; } = new Mutex();

    /// <summary>The machine's hardware; filled by one collector only.</summary>
    public SystemInfo SystemInfo { get; } = new SystemInfo();

    /// <summary>
    /// A lock object: <c>using (mutex.On())</c> is the same as <c>using (Lock.On(mutex))</c>.
    /// </summary>
    public sealed class Mutex
    {
        /// <summary>Enters this lock; disposing the result leaves it.</summary>
        public Lock On() => Lock.On(this);
    }
}
