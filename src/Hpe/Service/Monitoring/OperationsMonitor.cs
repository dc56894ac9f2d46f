/*
 * Keeps a JSON file of the currently running app sessions up to date. On activation it deletes any
 * existing file, writes an initial snapshot, and subscribes to app launch and session stop events.
 * Each event chains another full rewrite onto _writeOperationsDataTask under a lock, so writes run
 * one after another. Every write recreates the file from current state, so the file holds only the
 * latest snapshot, not a history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Utils;

using Google.Play.Games.NewtonsoftJsonUtils;
using Newtonsoft.Json;

namespace Google.Hpe.Service.Monitoring;

/// <summary>
/// Periodically writes an operations log to a JSON-formatted file in the non-roaming portion of the
/// Play Games data directory. This is intended to be lightweight (ie; no endpoint communication)
/// so that it can be run together with service tests.
/// </summary>
internal class OperationsMonitor : Scope, IOperationsMonitorTestInterface
{
  private static readonly Google.Play.Games.Logging.Logger _log =
    Google.Play.Games.Logging.Logger.ForEnclosingType();

  // Describes all information we'll write to the operation log file.
  internal record GameSessionData(IEnumerable<GameSession> GameSessions)
  {
  };

  // Describes all game-session specific information we'll write to the
  // operation log file.
  internal record GameSession(string PackageName, string Title, long StartedTimestamp, long HostDisplayId)
  {
  };

  private readonly IAppSessionModule _appSessionModule;
  private readonly string _operationsLogFilePath;
  private FileInfo _operationsLogFile;
  /// <summary>
  /// Tail of the write chain; it starts completed so the first continuation can run at once. Tests
  /// observe it through WriteOperationsDataTask.
  /// </summary>
  private Task _writeOperationsDataTask = Task.CompletedTask;
  /// <summary>
  /// Guards reading and replacing the chain tail, since both handlers extend it.
  /// </summary>
  private object _mutex = new object();

  Task IOperationsMonitorTestInterface.WriteOperationsDataTask
  {
    get
    {
      return _writeOperationsDataTask;
    }
  }

  public OperationsMonitor(IAppSessionModule appSessionModule, string operationsLogFilePath)
  {
    _appSessionModule = Require.NotNull(appSessionModule);
    _operationsLogFilePath = Require.NotNull(operationsLogFilePath);
  }

  /// <summary>
  /// An IOException while deleting the old file aborts activation. The initial write handles its
  /// own errors. Handlers are attached only after that write, so no event queues a write before the
  /// file exists.
  /// </summary>
  protected override async Task OnActivatingAsync()
  {
    try
    {
      _operationsLogFile = new FileInfo(_operationsLogFilePath);
      if (_operationsLogFile.Exists)
      {
        _log.Info($"removing existing operations log.");
        _operationsLogFile.Delete();
      }
      _log.Info($"initializing operations log.");
      await WriteOperationDataToLogFileAsync();
      _appSessionModule.AppLaunched += HandleAppLaunched;
      _appSessionModule.AppSessionStopped += HandleAppSessionStopped;
    }
    catch (IOException e)
    {
      _log.Warn($"unable to remove existing operations log due to: {e}");
      throw new ScopeOperationAbortedException();
    }
  }

  private void HandleAppLaunched(
      object? sender,
      IAppLaunchNotifier.AppLaunchInfo appLaunchInfo)
  {
    using Lock _ = Lock.On(_mutex);
    // ContinueWith runs after the previous write whether it succeeded or not, and is cancelled
    // once InvalidationToken fires. Unwrap makes the tail track the inner async write, not just
    // its start.
    _writeOperationsDataTask =
        _writeOperationsDataTask.ContinueWith(_ => WriteOperationDataToLogFileAsync(),
                                              InvalidationToken)
                                             .Unwrap();
  }

  private void HandleAppSessionStopped(
      object? sender,
      AppSessionStoppedArgs appSessionStoppedArgs)
  {
    using Lock _ = Lock.On(_mutex);
    _writeOperationsDataTask =
        _writeOperationsDataTask.ContinueWith(_ => WriteOperationDataToLogFileAsync(),
                                              InvalidationToken)
                                             .Unwrap();
  }

  private async Task WriteOperationDataToLogFileAsync()
  {
    try
    {
      // FileMode.Create truncates the previous snapshot, and FileShare.Read lets readers open the
      // file during the write.
      using (var writer = new StreamWriter(_operationsLogFile.Open(
          FileMode.Create,
          FileAccess.Write,
          FileShare.Read)))
      {
        // Only running sessions are included, with HostDisplayId 0 when a session has no surface
        // state. The query is lazy and is evaluated during serialization.
        GameSessionData dataToWrite = new GameSessionData(
          _appSessionModule.ObservableAppSessionModuleState.GetCurrentState()
              .AppSessions()
              .Where(x => x.IsRunning())
              .Select(x => new GameSession(
                  x.PackageName,
                  x.Title,
                  x.StartedTimestampMs,
                  x.SurfaceState?.HostDisplayId ?? 0)));

        // Snake-case settings write, for example, PackageName as package_name, indented.
        await writer.WriteLineAsync(
          JsonConvert.SerializeObject(dataToWrite,
                                         NewtonsoftJson.SnakeCaseIndentedSerializerSettings));
      }
      _log.Info($"Content written to {_operationsLogFile.Name} successfully.");
    }
    catch(Exception e)
    {
      // Errors are logged and not rethrown, so a failed write never faults the chain.
      _log.Warn($"Error writing to operations log file: {e}");
    }
  }
}
