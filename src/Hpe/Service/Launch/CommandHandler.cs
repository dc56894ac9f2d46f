using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// Handles the parts of a command line that it knows. The <see cref="CommandDispatcher"/> hosts every handler and
/// asks them in the order of their <see cref="Precedence"/>.
/// </summary>
public abstract class CommandHandler : ScopeHosted
{
    protected CommandHandler(CommandPrecedence precedence)
    {
        Precedence = precedence;
    }

    /// <summary>When this handler is asked, relative to the others.</summary>
    public CommandPrecedence Precedence { get; }

    /// <summary>
    /// Handles what it knows of <paramref name="launchArgs"/>.
    /// </summary>
    /// <param name="launchArgs">The command line.</param>
    /// <param name="handledParts">The parts that the handlers asked before this one handled.</param>
    /// <param name="stageManager">Moves the program to the stage a command needs.</param>
    /// <returns>The parts this handler handled.</returns>
    public abstract HandledLaunchArgsParts HandleCommand(
        LaunchArgs launchArgs, HandledLaunchArgsParts handledParts, IStageManager stageManager);
}
