using System;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// What the program does after it has torn down, as decided by the exit request. The default value
/// does nothing more.
/// </summary>
public readonly struct ExitOptions
{
    /// <summary>Constructor.</summary>
    /// <param name="exitAction">Run last, after teardown and the final log flush; may be null.</param>
    public ExitOptions(Action? exitAction)
    {
        ExitAction = exitAction;
    }

    /// <summary>
    /// The action to run once the program has torn down (for example starting the updater or
    /// rebooting); null when there is none.
    /// </summary>
    public Action? ExitAction { get; }
}
