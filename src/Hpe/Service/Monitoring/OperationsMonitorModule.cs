/*
 * Builds one OperationsMonitor that writes gpg_events.json under the environment's local app data
 * directory. It passes the monitor to Adopt so its lifecycle is tied to this
 * EmulatorCompatible-stage module.
 */
using System.IO;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Monitoring;

/// <summary>
/// Module providing a scoped <see cref="OperationsMonitor"/> once we're emulator compatible.
/// </summary>
public sealed class OperationsMonitorModule : Module<BssStages.EmulatorCompatible>
{
  public const string OperationLogFileName =  "gpg_events.json";

  private OperationsMonitor Monitor { get; }

  public OperationsMonitorModule(IAppSessionModule appSessionModule,
                                 IBattlestarEnvironment battlestarEnvironment)
  {
    Monitor = new OperationsMonitor(appSessionModule, Path.Combine(battlestarEnvironment.LocalAppDataDir, OperationLogFileName));
    Adopt(Monitor);
  }
}
