/*
 * Logs a ServiceUninstalled instant event through the global recorder when the uninstall run
 * includes the installer stage, and otherwise does nothing; the returned task is already complete.
 */
using System.Threading.Tasks;

using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Hpe.Service.Launch
{
  using Service;
  using Scoping;
  using Scoping.BssStages;

  /// <summary>
  /// Handles common processing for uninstall across product scenarios.
  /// </summary>
  public class CommonUninstallModeRunner : IUninstallModeRunner
  {
    private readonly IRecorderModule _recorderModule;

    public CommonUninstallModeRunner(IRecorderModule recorderModule)
    {
      _recorderModule = recorderModule.RequireNotNull();
    }

    public virtual Task OnExitAsync(UninstallStages uninstallStagesToRun)
    {
      // HasFlag is true whenever the Installer bit is set, even when other stage bits are combined
      // in the same value.
      if (uninstallStagesToRun.HasFlag(UninstallStages.Installer))
      {
        ((ISimpleRecorder)_recorderModule.GlobalRecorderLogger).LogInstantEvent(
          BattlestarEventCode.ServiceUninstalled, null);
      }

      return Task.CompletedTask;
    }
  }
}
