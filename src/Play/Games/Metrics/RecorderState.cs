using System.Collections.Generic;
using System.Linq;

namespace Google.Play.Games.Metrics;

/// <summary>
/// Keeps the recorder's state in memory for the life of the service.
/// </summary>
public sealed class RecorderState : IRecorderState
{
    private readonly object _lock = new();
    private readonly List<int> _testCodes = new();
    private readonly SessionInvariants _sessionInvariants = new();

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
}
