using System.Collections.Generic;

namespace Google.Play.Games.Metrics;

/// <summary>
/// The state the recorder adds to every record it sends, such as the test codes of the
/// experiments this install takes part in.
/// </summary>
public interface IRecorderState
{
    /// <summary>Adds <paramref name="testCode"/> to the codes every later record carries.</summary>
    void AddTestCode(int testCode);

    /// <summary>The test codes added so far, each once, in the order they were added.</summary>
    IReadOnlyList<int> GetTestCodes();
}
