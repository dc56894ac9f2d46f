using System.Collections.Generic;
using System.Threading;

namespace Google.Play.Games.Metrics;

/// <summary>
/// The state the recorder adds to every record it sends: the test codes of the experiments this
/// install takes part in and the invariants of this run of the service.
/// </summary>
public interface IRecorderState
{
    /// <summary>Adds <paramref name="testCode"/> to the codes every later record carries.</summary>
    void AddTestCode(int testCode);

    /// <summary>The test codes added so far, each once, in the order they were added.</summary>
    IReadOnlyList<int> GetTestCodes();

    /// <summary>
    /// Merges <paramref name="sessionInvariants"/> into the invariants: the fields it sets replace
    /// the ones held, the others stay.
    /// </summary>
    void MergeSessionInvariants(SessionInvariants sessionInvariants);

    /// <summary>A copy of the invariants merged so far.</summary>
    SessionInvariants GetSessionInvariants();

    /// <summary>
    /// Merges <paramref name="globalState"/> into the state of the system as a whole: the fields it
    /// sets replace the ones held, the others stay.
    /// </summary>
    void MergeGlobalState(Google.Hpe.Service.GlobalState.GlobalState globalState);

    /// <summary>A copy of the global state merged so far.</summary>
    Google.Hpe.Service.GlobalState.GlobalState GetGlobalState();

    /// <summary>The merged global state now and after each merge; a subscriber that is busy gets only the latest.</summary>
    IAsyncEnumerable<Google.Hpe.Service.GlobalState.GlobalState> LatestMergedGlobalStateAsync(
        CancellationToken cancellationToken = default);
}
