using System.Collections.Generic;
using System.Linq;

namespace Google.Hpe.Service.Launch
{
  using Utils;
  using Scoping;
  using Scoping.BssStages;

  /// <summary>
  /// A mechanism for dispatching commands given the launch arguments the user gave.
  /// </summary>
  public class CommandDispatcher : Module<Runnable>, ICommandDispatcher
  {
    private readonly IReadOnlyList<CommandHandler> _commandHandlers;

    public CommandDispatcher(IEnumerable<CommandHandler> commandHandlers) : base(null)
    {
      // Each handler is passed through Host before sorting, and OrderBy is stable, so handlers
      // with equal Precedence keep their injection order.
      _commandHandlers = commandHandlers.RequireNotNull()
          .Select(Host)
          .OrderBy(h => h.Precedence)
          .ToList();
    }

    public void DispatchCommand(LaunchArgs launchArgs, IStageManager stageManager)
    {
      var handledLaunchArgsParts = HandledLaunchArgsParts.None;
      // Every handler runs even after one reports a part handled; each sees the union of flags
      // returned by those before it and decides for itself whether to act.
      foreach (var commandHandler in _commandHandlers)
      {
        // accumulate flags from handlers as the commands requiring stages will still need to execute
        handledLaunchArgsParts |= commandHandler.HandleCommand(launchArgs, handledLaunchArgsParts, stageManager);
      }
    }
  }
}
