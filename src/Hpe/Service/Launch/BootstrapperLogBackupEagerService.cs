/*
 * Runs as an eager service that hands the path of Bootstrapper.log, in the local app data
 * directory, to LogUtil.BackUpLogFileIfLarge. The work runs on a pool task registered with
 * BackgroundOperations, so Start returns without waiting for any file work.
 */
using System.IO;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Launch {

  using Service;
  using Scoping;
  using Scoping.BssStages;

  /// <summary>
  /// An eager service that copies Bootstrapper.log to a backup log when it is large.
  /// </summary>
  public sealed class BootstrapperLogBackupEagerService : IEagerService<Runnable>
  {
    private readonly BattlestarStartupEnvironment _battlestarStartupEnvironment;

    public BootstrapperLogBackupEagerService(BattlestarStartupEnvironment battlestarStartupEnvironment)
    {
      _battlestarStartupEnvironment = battlestarStartupEnvironment.RequireNotNull();
    }

    public void Start()
    {
      BackgroundOperations.Add(Task.Run(() =>
      {
        LogUtil.BackUpLogFileIfLarge(Path.Combine(_battlestarStartupEnvironment.LocalAppDataDir, 
          "Bootstrapper.log"));
      }));
    }
  }
}
