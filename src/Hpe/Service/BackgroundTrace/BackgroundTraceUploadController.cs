/*
 * Keeps a persisted list of cached trace entries and uploads their files through the crash
 * uploader. A caller first asks PrepareTraceFileForCaching for a fresh path, which adds an unsaved
 * entry, and then calls SetTraceSaved once the file is written. Every lifecycle change is stored
 * in _currentStage. Entering ShuttingDown, or an explicit flush, queues an upload pass on a serial
 * task chain. Each pass walks the list oldest first: it drops unsaved entries, uploads saved ones
 * while the stage allows, then deletes each file and removes its entry.
 * InitializeBackgroundTraceUploadStateAsync must run first so that the list is loaded from the
 * data store and later changes are persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.BackgroundTrace.Proto;
using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Utils.AutoFactory;
using Google.Protobuf;

namespace Google.Hpe.Service.BackgroundTrace {
  public class BackgroundTraceUploadController : ScopeHosted, IBackgroundTraceUploadController {
    private static readonly Logger _log = Logger.ForEnclosingType();
    private const string BackgroundTracesDirName = "BackgroundTraces";

    private readonly ICrashUploaderModule _crashUploaderModule;
    private readonly IDataStore _dataStore;
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly IPhenotypeFlagsController _phenotypeFlagsController;
    private readonly IStatePersister _statePersister;
    private readonly IUserSettingsController _userSettingsController;
    private readonly IRecorderLogger _recorderLogger;

    /// <summary>
    /// Holds the cached-trace list that every method reads or changes. It starts empty and is
    /// replaced by the loaded state during initialization. Persistence is wired up in
    /// InitializeBackgroundTraceUploadStateAsync through _statePersister, not through the callback
    /// argument given here.
    /// </summary>
    private readonly MutableProtoObservable<BackgroundTraceUploadState> _state =
        new(
            new BackgroundTraceUploadState(),
            notifyStatePersisterCallback: null,
            enableSync: false);

    /// <summary>
    /// Test switch: when set, uploads go ahead whatever the lifecycle stage. A missing
    /// BackgroundTraceTestFeature reads as false.
    /// </summary>
    private bool IgnoreLifecycleStage =>
        _phenotypeFlagsController.Flags.BackgroundTraceTestFeature?.IgnoreLifecycleStage ?? false;
    /// <summary>
    /// Test switch: when set, the file is still read and deleted, but the crash uploader is skipped
    /// and the upload counts as successful.
    /// </summary>
    private bool SimulateUpload =>
        _phenotypeFlagsController.Flags.BackgroundTraceTestFeature?.SimulateUpload ?? false;

    /// <summary>
    /// Volatile because HandleLifecycleStageAsync writes it while an upload pass on the task chain
    /// reads it between files.
    /// </summary>
    private volatile RuntimeModuleState.Types.LifecycleStage _currentStage;

    // Serial task chain, so that only one task is running at a time. The highest level task
    // adds telemetry events and handles task cancellation due to host invalidation.
    private Task _uploadTask;

    public IStateObservable<BackgroundTraceUploadState> ObservableBackgroundTraceUploadState =>
        _state.AsStateObservable;

    [AutoFactory]
    public BackgroundTraceUploadController(
        [Injected] ICrashUploaderModule crashUploaderModule,
        [Injected] IDataStore dataStore,
        [Injected] IBattlestarEnvironment battlestarEnvironment,
        [Injected] IStatePersister statePersister,
        [Injected] IRecorderModule recorderModule,
        IPhenotypeFlagsController phenotypeFlagsController,
        IUserSettingsController userSettingsController) {
      _crashUploaderModule = crashUploaderModule.NotNull();
      _dataStore = dataStore.NotNull();
      _battlestarEnvironment = battlestarEnvironment.NotNull();
      _statePersister = statePersister.NotNull();
      _userSettingsController = userSettingsController.NotNull();
      _phenotypeFlagsController = phenotypeFlagsController.NotNull();
      _recorderLogger = recorderModule.GlobalRecorderLogger.NotNull();
    }

    /// <summary>
    /// A failure to load or parse is logged and replaced by an empty state, so the controller
    /// always starts with a list. Stored bytes of length zero also give an empty state.
    /// </summary>
    public async Task InitializeBackgroundTraceUploadStateAsync(CancellationToken ct) {
      try {
        BackgroundTraceUploadStateRowData backgroundTraceUploadStateData =
            await _dataStore.LoadBackgroundTraceUploadStateAsync();

        BackgroundTraceUploadState loadedState =
            backgroundTraceUploadStateData.BackgroundTraceUploadState is
                { Length: > 0 } stateBytes
                    ? BackgroundTraceUploadState.Parser.ParseFrom(stateBytes)
                    : new BackgroundTraceUploadState();

        _state.Commit(loadedState);
      } catch (Exception e) {
        _log.Error($"Failed to load background trace upload state: {e}");
        _state.Commit(new BackgroundTraceUploadState());
      }

      // The persister task is not awaited. It gets the observable and a save callback that
      // serializes the state into the data store row, and it is given ct.
      _ = _statePersister.Run(
          _state,
          state => _dataStore.SaveBackgroundTraceUploadStateAsync(
              new BackgroundTraceUploadStateRowData {
                BackgroundTraceUploadState = state.ToByteArray(),
              }),
          ct);
    }

    /// <summary>
    /// Returns null when the flag is false, when the cache directory cannot be created, or on any
    /// other exception. No file is created here; only the path and an entry with Saved false are
    /// recorded, for example LocalAppDataDir/BackgroundTraces/&lt;guid&gt;.trace.
    /// </summary>
    public string PrepareTraceFileForCaching(Dictionary<string, string> crashpadAnnotations) {
      if (_phenotypeFlagsController.Flags.SidebarFeature.EnableReportButton == false) {
        _log.Info("Feature disabled. PrepareTraceFileForCaching exiting");
        return null;
      }

      _log.Info("Preparing trace file for caching...");

      string cachedTraceFilePath = null;
      try {
        string dirPath = Path.Combine(
            _battlestarEnvironment.LocalAppDataDir, BackgroundTracesDirName);

        try {
          Directory.CreateDirectory(dirPath);
        } catch (Exception e) {
          LogFileOperationFailed(BackgroundTraceFileOpError.CreateCacheDir, e);
          return null;
        }

        // A new GUID on each call keeps paths distinct, and SetTraceSaved relies on that because
        // it matches entries by path.
        string fileName = $"{Guid.NewGuid()}.trace";

        cachedTraceFilePath = Path.Combine(dirPath, fileName);

        using (_state.Mutate(out BackgroundTraceUploadState state)) {
          state.CachedTraces.Add(new BackgroundTraceUploadState.Types.TraceInfo {
            Path = cachedTraceFilePath,
            CrashpadAnnotations = { crashpadAnnotations },
            Saved = false,
          });
        }

        _log.Info($"Prepared trace file for caching: {cachedTraceFilePath}");
        return cachedTraceFilePath;
      } catch (Exception e) {
        _log.Error($"Failed to prepare trace file for caching: {e}");
        return null;
      }
    }

    /// <summary>
    /// Finds the first entry whose path is exactly equal and sets Saved. Returns false when nothing
    /// matches, for instance when an upload pass has already removed the entry as unsaved.
    /// </summary>
    public bool SetTraceSaved(string traceFilePath) {
      return _state.Mutate(state => {
        BackgroundTraceUploadState.Types.TraceInfo traceInfo =
            state.CachedTraces.FirstOrDefault(t => t.Path == traceFilePath);
        if (traceInfo != null) {
          traceInfo.Saved = true;
          return true;
        } else {
          _log.Warn($"Could not find trace info for path {traceFilePath} to mark as saved.");
          return false;
        }
      });
    }

    /// <summary>
    /// The stage is stored on every call so that a running pass stops once the stage leaves Running
    /// or ShuttingDown. Only ShuttingDown starts a pass from here.
    /// </summary>
    public Task HandleLifecycleStageAsync(RuntimeModuleState.Types.LifecycleStage lifecycleStage) {
      if (_phenotypeFlagsController.Flags.SidebarFeature.EnableReportButton == false) {
        _log.Info("Feature disabled. HandleLifecycleStageAsync exiting");
        return Task.CompletedTask;
      }

      _log.Info($"Runtime state changed to {lifecycleStage}");

      _currentStage = lifecycleStage;

      // If we go into the shutting down stage then we'll start uploading cached traces.
      if (_currentStage != RuntimeModuleState.Types.LifecycleStage.ShuttingDown) {
        return Task.CompletedTask;
      }

      return UploadTracesAsync();
    }

    /// <summary>
    /// Starts a pass whatever the current stage. The loop still checks the stage itself unless
    /// IgnoreLifecycleStage is set.
    /// </summary>
    public Task FlushCachedTracesAsync() {
      if (_phenotypeFlagsController.Flags.SidebarFeature.EnableReportButton == false) {
        _log.Info("Feature disabled. FlushCachedTracesAsync exiting");
        return Task.CompletedTask;
      }

      return UploadTracesAsync();
    }

    /// <summary>
    /// Each pass is chained after the previous one, so passes never overlap. ContinueWith without
    /// options runs even if the previous pass faulted or was cancelled. Unwrap makes the returned
    /// task finish when the inner upload finishes, not when it merely starts.
    /// </summary>
    private Task UploadTracesAsync() {
      _uploadTask = (_uploadTask ?? Task.CompletedTask)
          .ContinueWith(_ => UploadTracesInternalAsync())
          .Unwrap();
      return _uploadTask;
    }

    private async Task UploadTracesInternalAsync() {
      // With diagnostics reporting off, the pass returns at once and leaves every entry, saved or
      // not, for a later pass.
      if (_userSettingsController.UsageDiagnosticsReportingEnabled == false) {
        _log.Info("Diagnostics disabled, not uploading trace to Crashpad.");
        return;
      }

      _log.Info("Uploading traces...");

      int attemptedUploads = 0;
      int successfulUploads = 0;
      // Each iteration removes the head entry, unless it hits the stage break, so the loop ends
      // when the list is empty, the host is invalidated or the stage check fails. Example in
      // Running with entries [A unsaved, B saved, C saved], where B's upload returns false: A is
      // removed without being counted, then B and C are attempted, giving 2 attempts and 1
      // success.
      while (base.HostInvalidationToken.IsCancellationRequested == false) {
        // Get the oldest cached trace file.
        BackgroundTraceUploadState.Types.TraceInfo traceInfo =
            _state.GetCurrentState().CachedTraces.FirstOrDefault();

        if (traceInfo == null) {
          break; // No more traces to process.
        }

        // Throw the file away if it was never marked as saved.
        if (traceInfo.Saved == false) {
          _state.Mutate(state => state.CachedTraces.Remove(traceInfo));
          continue;
        }

        // Only upload while running or shutting down.
        if (IgnoreLifecycleStage == false &&
            _currentStage is not RuntimeModuleState.Types.LifecycleStage.Running and not
                RuntimeModuleState.Types.LifecycleStage.ShuttingDown) {
          _log.Info($"Lifecycle stage changed to {(_currentStage)}, stopping trace upload.");
          break;
        }

        attemptedUploads++;
        try {
          // An exception counts as an attempt but not a success. The finally block removes the
          // entry in every case, so a failed trace is never retried.
          if (await ProcessTraceFileForUploadAsync(traceInfo)) {
            successfulUploads++;
          }
        } catch (Exception e) {
          _log.Warn($"Exception while processing trace file {traceInfo.Path}: {e}");
          // Continue to next file.
        } finally {
          // Regardless of success, remove trace file from saved trace info.
          _state.Mutate(state => state.CachedTraces.Remove(traceInfo));
        }
      }

      // Metrics are logged only when at least one saved trace was attempted. A pass that only
      // dropped unsaved entries, or found none, logs nothing.
      if (attemptedUploads > 0) {
        _recorderLogger.LogInstantEvent(
            BattlestarEventCode.TRACE_UPLOAD_ATTEMPTS_COUNT,
            new RecordDetails { MetricValue = attemptedUploads });
        _recorderLogger.LogInstantEvent(
            BattlestarEventCode.TRACE_UPLOAD_SUCCESSES_COUNT,
            new RecordDetails { MetricValue = successfulUploads });
      }

      if (base.HostInvalidationToken.IsCancellationRequested) {
        _log.Info("Host invalidation token is set, stopping trace upload.");
      }

      if (successfulUploads < attemptedUploads) {
        _log.Warn($"Failed to upload {attemptedUploads - successfulUploads} traces.");
      }

      _log.Info("Finished uploading traces.");
    }

    /// <summary>
    /// Returns false when the file is missing or unreadable, or when the upload fails or throws. A
    /// missing file returns before the try block, so no delete is attempted for it. On every other
    /// path the finally block deletes the file.
    /// </summary>
    private async Task<bool> ProcessTraceFileForUploadAsync(
        BackgroundTraceUploadState.Types.TraceInfo traceInfo) {
      string sessionFilePath = traceInfo.Path;

      if (File.Exists(sessionFilePath) == false) {
        LogFileOperationFailed(BackgroundTraceFileOpError.CacheFileMissing, sessionFilePath);
        return false;
      }

      try {
        ByteString sessionBytes;
        try {
          sessionBytes = ByteString.CopyFrom(File.ReadAllBytes(sessionFilePath));
        } catch (Exception e) {
          LogFileOperationFailed(
              BackgroundTraceFileOpError.ReadFileForUpload, $"{sessionFilePath}: {e}");
          return false;
        }

        // The fixed product, type and signature fields come first, with the trace bytes attached
        // as a file. The annotations recorded by PrepareTraceFileForCaching are then added as
        // further string fields.
        CrashUploaderParams crashUploaderParams = new CrashUploaderParams()
            .AddString("prod", "Battlestar_Sensitive")
            .AddString("type", "background_trace")
            .AddString("signature", "background_trace_signature")
            .AddByteStringAsFile(sessionBytes, "perfetto_info");
        foreach ((var key, var value) in traceInfo.CrashpadAnnotations) {
          crashUploaderParams.AddString(key, value);
        }

        if (SimulateUpload) {
          _log.Info(
              $"Simulating successful upload for trace {sessionFilePath} due to Test Mode.");
          return true;
        }

        return await _crashUploaderModule.UploadCrashAsync(crashUploaderParams);
      } catch (Exception e) {
        _log.Error($"Failed to process trace file upload: {e}");
        return false;
      } finally {
        // Delete the file after upload regardless of success to avoid indefinite retries
        try {
          File.Delete(sessionFilePath);
        } catch (Exception e) {
          LogFileOperationFailed(
              BackgroundTraceFileOpError.DeleteCachedFile, $"{sessionFilePath}: {e}");
        }
      }
    }

    /// <summary>
    /// The error enum's numeric value goes into the event descriptor of the failure-count event,
    /// alongside the warning log.
    /// </summary>
    private void LogFileOperationFailed(BackgroundTraceFileOpError error, object message) {
      _log.Warn($"Background trace file operation failed: {error}. {message}");
      _recorderLogger.LogInstantEvent(
          BattlestarEventCode.TRACE_OPERATION_FAILURES_COUNT,
          new RecordDetails { EventDescriptor = (long)error });
    }

    /// <summary>
    /// Holds the injected dependencies and adds the flags and user-settings controllers on each
    /// Create call. Null checks happen in the controller's constructor, not here.
    /// </summary>
    public class Factory {
      private readonly ICrashUploaderModule _crashUploaderModule;
      private readonly IDataStore _dataStore;
      private readonly IBattlestarEnvironment _battlestarEnvironment;
      private readonly IStatePersister _statePersister;
      private readonly IRecorderModule _recorderModule;

      public Factory(
          ICrashUploaderModule crashUploaderModule,
          IDataStore dataStore,
          IBattlestarEnvironment battlestarEnvironment,
          IStatePersister statePersister,
          IRecorderModule recorderModule) {
        _crashUploaderModule = crashUploaderModule;
        _dataStore = dataStore;
        _battlestarEnvironment = battlestarEnvironment;
        _statePersister = statePersister;
        _recorderModule = recorderModule;
      }

      public BackgroundTraceUploadController Create(
          IPhenotypeFlagsController phenotypeFlagsController,
          IUserSettingsController userSettingsController) {
        return new BackgroundTraceUploadController(
            _crashUploaderModule,
            _dataStore,
            _battlestarEnvironment,
            _statePersister,
            _recorderModule,
            phenotypeFlagsController,
            userSettingsController);
      }
    }
  }
}
