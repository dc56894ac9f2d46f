using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Google.Play.Games.Observables;
using System.Threading.Tasks;

namespace Google.Play.Games.Metrics;

/// <summary>
/// Keeps the recorder's state in memory for the life of the service.
/// </summary>
public sealed class RecorderState : IRecorderState, IRecorderStateTestInterface
{
    private readonly object _lock = new();
    private readonly List<int> _testCodes = new();
    private readonly SessionInvariants _sessionInvariants = new();
    private readonly Google.Hpe.Service.GlobalState.GlobalState _globalState = new();
    private readonly MutableObservable<Google.Hpe.Service.GlobalState.GlobalState> _mergedGlobalState = new(new());

    public void AddTestCode(int testCode)
    {
        lock (_lock)
        {
            if (!_testCodes.Contains(testCode))
            {
                _testCodes.Add(testCode);
            }
        }
    }

    public IReadOnlyList<int> GetTestCodes()
    {
        lock (_lock)
        {
            return _testCodes.ToList();
        }
    }

    public void MergeSessionInvariants(SessionInvariants sessionInvariants)
    {
        lock (_lock)
        {
            _sessionInvariants.MergeFrom(sessionInvariants);
        }
    }

    public SessionInvariants GetSessionInvariants()
    {
        lock (_lock)
        {
            return _sessionInvariants.Clone();
        }
    }

    public void MergeGlobalState(Google.Hpe.Service.GlobalState.GlobalState globalState)
    {
        lock (_lock)
        {
            _globalState.MergeFrom(globalState);
            _mergedGlobalState.Commit(_globalState.Clone());
        }
    }

    public async IAsyncEnumerable<Google.Hpe.Service.GlobalState.GlobalState> LatestMergedGlobalStateAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (Google.Hpe.Service.GlobalState.GlobalState globalState in
                       _mergedGlobalState.LatestChangesAsync(cancellationToken))
        {
            yield return globalState;
        }
    }

    public Google.Hpe.Service.GlobalState.GlobalState GetGlobalState()
    {
        lock (_lock)
        {
            return _globalState.Clone();
        }
    }

    /// <remarks>Every merge is done before it returns, so no work is ever pending.</remarks>
    public Task<bool> WaitUntilIdleAsync() => Task.FromResult(false);
}
