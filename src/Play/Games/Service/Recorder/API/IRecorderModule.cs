using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API;

/// <summary>
/// The service's recorder of events.
/// </summary>
public interface IRecorderModule
{
    /// <summary>The logger of events not tied to an account.</summary>
    IRecorderLogger GlobalRecorderLogger { get; }

    /// <summary>
    /// The state every record carries (test codes, session invariants), usable while the program runs.
    /// </summary>
    Scoped<IRecorderState> RecorderState { get; }

    /// <summary>The logger of events of <paramref name="account"/>.</summary>
    IRecorderLogger GetAccountRecorderLogger(IAccountController account);

    /// <summary>
    /// Stops recording: events logged afterwards are dropped. Called once, as the service exits.
    /// </summary>
    void ShutDownRecorder(IScopeInvalidationReason reason);
}
