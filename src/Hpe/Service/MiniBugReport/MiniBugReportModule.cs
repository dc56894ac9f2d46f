/*
 * Requests a mini bug report from the emulator guest and returns the collected dumps joined into
 * one string, or an empty string when a precondition fails. LaunchCollectionAsync runs
 * CollectAsync with the flags controller and the caller's token. CollectAsync checks the emulator,
 * builds a request from a comma-separated flag value, subscribes to result events, sends the
 * request and waits. Results that match the collection id are stored per source, and the completed
 * dumps are combined once every requested source has reported or the wait is cancelled. Starting a
 * new collection cancels the previous collection's completion source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.MiniBugReport;

/// <summary>
/// Enables mini bug report collection.
/// </summary>
public class MiniBugReportModule : Module<BssStages.Runnable>,
                                   IMiniBugReportModule,
                                   IMiniBugReportModuleTestInterface
{
  private static readonly Logger _log = Logger.ForEnclosingType();


  private class CollectionInfo
  {
    /// <summary>
    /// Unique per collection; incoming results are matched against it and it is sent with the
    /// cancel request.
    /// </summary>
    public readonly string collectionId = Guid.NewGuid().ToString();
    /// <summary>
    /// Keyed by source, so a second result for the same source replaces the first and does not
    /// raise Count.
    /// </summary>
    public readonly ConcurrentDictionary<MiniBugReportSource.Types.SourceToDump, MiniBugReportResult> miniBugReportResults = new ConcurrentDictionary<MiniBugReportSource.Types.SourceToDump, MiniBugReportResult>();
    /// <summary>
    /// Receives the combined text, or is cancelled when a newer collection replaces this one.
    /// </summary>
    public readonly TaskCompletionSource<string> collectionReceived = new TaskCompletionSource<string>();
    /// <summary>
    /// Null until CollectAsync assigns it, which happens before the result handler is subscribed.
    /// </summary>
    public CollectMiniBugReportRequest collectionRequest;
  }

  private readonly IPhenotypeModule _phenotypeModule;
  private readonly IResolvable<IKiwiEmulatorModule> _kiwiEmulatorModule;
  /// <summary>
  /// Holds the most recent collection; ResetCollection swaps it and cancels the one it replaces.
  /// </summary>
  private AtomicReference<CollectionInfo> _latestOngoingCollectionInfo;

  public MiniBugReportModule(IPhenotypeModule phenotypeModule,
                             IResolvable<IKiwiEmulatorModule> kiwiEmulatorModule)
  {
    _phenotypeModule = Require.NotNull(phenotypeModule);
    _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
  }

  /// <summary>
  /// <see cref="IMiniBugReportModule"/>
  /// </summary>
  public async Task<string> LaunchCollectionAsync(CancellationToken cancellationToken)
  {
    return await WhenActive(_phenotypeModule.FlagsController)
        .AsyncReturn(CollectAsync)
        .WithCancellation(cancellationToken);
  }

  private async Task<string> CollectAsync(
      IPhenotypeFlagsController flagsController,
      CancellationToken cancellationToken)
  {
    // Returns empty without resetting, so an earlier collection keeps running when the emulator
    // module can't be resolved.
    if (!Modules.TryResolve(_kiwiEmulatorModule, out var kiwiEmulatorModule))
    {
      _log.Info($"EmulatorCompatible stage not yet reached. Skipping mini bug report collection.");
      return string.Empty;
    }

    // The reset runs before the emulator and flag checks, so any earlier collection is cancelled
    // even if this call returns early.
    var collectionInfo = ResetCollection();

    // Captures this call's collectionInfo, so results are checked against this collection's id,
    // not whatever is latest at event time.
    EventHandler<MiniBugReportResultArgs> handleMiniBugReportResult = (sender, args) =>
    {
      OnMiniBugReportResultReceived(collectionInfo, args.Result);
    };

    var emulatorState = kiwiEmulatorModule.ObservableKiwiEmulatorState.GetCurrentState();
    // A null state counts as not running because of the null-conditional access.
    if (emulatorState?.Running == null ||
        emulatorState.Guest !=
            KiwiEmulatorState.Types.ConnectionStatus.Connected)
    {
      _log.Info($"Emulator not running or Guest not connected. Skipping mini bug report collection.");
      return string.Empty;
    }

    var dumpSources = flagsController.Flags.FeedbackFeature.MiniBugReportDumpSources;
    if (string.IsNullOrEmpty(dumpSources))
    {
      _log.Warn($"No dump sources given.");
      return string.Empty;
    }

    // Assigned before subscribing because OnMiniBugReportResultReceived compares against
    // collectionRequest.Sources.Count.
    collectionInfo.collectionRequest =
        CreateCollectMiniBugReportRequest(collectionInfo.collectionId, dumpSources);
    if (collectionInfo.collectionRequest == null)
    {
      _log.Warn($"No known dump sources given.");
      return string.Empty;
    }

    try
    {
      // Subscribing before sending means a result that arrives right after the send is still seen;
      // the finally block unsubscribes on every exit path.
      kiwiEmulatorModule.MiniBugReportResultReceived += handleMiniBugReportResult;
      if (!await kiwiEmulatorModule.RequestController.CollectMiniBugReportAsync(
              collectionInfo.collectionRequest))
      {
        _log.Warn($"Failed to send mini bug report collection request.");
        return string.Empty;
      }

      var completionTask = collectionInfo.collectionReceived.Task;
      try
      {
        // Throws OperationCanceledException both when the caller's token fires and when a newer
        // collection cancels this completion source.
        await completionTask.WaitAsync(cancellationToken);
      }
      catch (OperationCanceledException)
      {
        _log.Info($"MiniBugReport collection interrupted;",
                  $"there will be an empty or partial MiniBugReport.");
        // Not awaited, so any partial result can be returned without waiting for the emulator to
        // acknowledge the cancel.
        _ = CancelCollectionRequestAsync(kiwiEmulatorModule, collectionInfo);
        // In order to return a possible partial result instead of cancelling we'll forcefully
        // collect partial results and TrySetResult.
        CombineMiniBugReportResults(collectionInfo);
      }
      // After a caller cancellation this returns the partial join. If a newer collection cancelled
      // the source first, TrySetResult had no effect and this await throws.
      return await completionTask;
    }
    finally
    {
      kiwiEmulatorModule.MiniBugReportResultReceived -= handleMiniBugReportResult;
    }
  }

  /// <summary>
  /// GetAndSet swaps atomically, so concurrent calls each cancel exactly the collection they
  /// replaced.
  /// </summary>
  private CollectionInfo ResetCollection()
  {
    var newCollectionInfo = new CollectionInfo();
    var oldCollectionInfo =
        _latestOngoingCollectionInfo.GetAndSet(newCollectionInfo);
    oldCollectionInfo?.collectionReceived.TrySetCanceled();
    return newCollectionInfo;
  }

  /// <summary>
  /// Output follows the order of the request's Sources rather than arrival order, skipping missing
  /// and non-Completed results. For example, with activity then window requested and only window
  /// completed, the result is just the window dump. TrySetResult means only the first combine takes
  /// effect.
  /// </summary>
  private static void CombineMiniBugReportResults(CollectionInfo collectionInfo)
  {
    var result = new List<string>();
    foreach (var source in collectionInfo.collectionRequest.Sources)
    {
      if (collectionInfo.miniBugReportResults.TryGetValue(source.SourceToDump, out var miniBugReportResult))
      {
        if (miniBugReportResult.StatusCase ==
            MiniBugReportResult.StatusOneofCase.Completed)
        {
          result.Add(miniBugReportResult.Completed.CollectedSourceDump);
        }
      }
    }

    collectionInfo.collectionReceived.TrySetResult(string.Join(Environment.NewLine, result));
  }

  private void OnMiniBugReportResultReceived(CollectionInfo collectionInfo, MiniBugReportResult result)
  {
    if (collectionInfo.collectionId != result.Id)
    {
      _log.Info(
          $"Received bug report result for obsolete collection request. Ignoring.");
      return;
    }
    collectionInfo.miniBugReportResults[result.Source.SourceToDump] = result;

    // Completion counts distinct sources received against the number of requested sources.
    if (collectionInfo.miniBugReportResults.Count ==
        collectionInfo.collectionRequest.Sources.Count)
    {
      CombineMiniBugReportResults(collectionInfo);
    }
  }

  private static async Task CancelCollectionRequestAsync(
      IKiwiEmulatorModule kiwiEmulatorModule,
      CollectionInfo collectionInfo)
  {
    await kiwiEmulatorModule.RequestController.CancelMiniBugReportCollectionAsync(
        new CancelMiniBugReportCollectionRequest {Id = collectionInfo.collectionId});
  }

  /// <summary>
  /// Matching is exact and case-sensitive with no trimming, so " dump_service_input" with a leading
  /// space logs an error and yields null.
  /// </summary>
  private static MiniBugReportSource GetMiniBugReportSourceForString(string s)
  {
    var source = s switch
    {
        "dump_service_surface_flinger" => MiniBugReportSource.Types.SourceToDump.DumpServiceSurfaceFlinger,
        "dump_service_activity" => MiniBugReportSource.Types.SourceToDump.DumpServiceActivity,
        "dump_service_cpu_info" => MiniBugReportSource.Types.SourceToDump.DumpServiceCpuInfo,
        "dump_service_input" => MiniBugReportSource.Types.SourceToDump.DumpServiceInput,
        "dump_service_input_method" => MiniBugReportSource.Types.SourceToDump.DumpServiceInputMethod,
        "dump_service_notification" => MiniBugReportSource.Types.SourceToDump.DumpServiceNotification,
        "dump_service_window" => MiniBugReportSource.Types.SourceToDump.DumpServiceWindow,
        "dump_service_mem_info" => MiniBugReportSource.Types.SourceToDump.DumpServiceMemInfo,
        "dump_service_alarm" => MiniBugReportSource.Types.SourceToDump.DumpServiceAlarm,
        "dump_service_cache_info" => MiniBugReportSource.Types.SourceToDump.DumpServiceCacheInfo,
        "dump_service_connectivity" => MiniBugReportSource.Types.SourceToDump.DumpServiceConnectivity,
        "dump_service_conn_metrics" => MiniBugReportSource.Types.SourceToDump.DumpServiceConnMetrics,
        "dump_service_disk_stats" => MiniBugReportSource.Types.SourceToDump.DumpServiceDiskStats,
        "dump_service_dropbox" => MiniBugReportSource.Types.SourceToDump.DumpServiceDropbox,
        "dump_service_ethernet" => MiniBugReportSource.Types.SourceToDump.DumpServiceEthernet,
        "dump_service_gfx_info" => MiniBugReportSource.Types.SourceToDump.DumpServiceGfxInfo,
        "dump_service_graphics_stats" => MiniBugReportSource.Types.SourceToDump.DumpServiceGraphicsStats,
        "dump_service_proc_stats" => MiniBugReportSource.Types.SourceToDump.DumpServiceProcStats,
        "dump_service_settings" => MiniBugReportSource.Types.SourceToDump.DumpServiceSettings,
        _ => MiniBugReportSource.Types.SourceToDump.Unspecified
    };

    if (source == MiniBugReportSource.Types.SourceToDump.Unspecified)
    {
      _log.Error($"Failed to find mini bug report source for string {s}.");
      return null;
    }
    return new MiniBugReportSource {SourceToDump = source};
  }

  /// <summary>
  /// Exposes the private static mapping through the test interface.
  /// </summary>
  MiniBugReportSource
      IMiniBugReportModuleTestInterface.GetMiniBugReportSourceForString(string s)
  {
    return GetMiniBugReportSourceForString(s);
  }

  private static CollectMiniBugReportRequest CreateCollectMiniBugReportRequest(
      string id,
      string dumpSources)
  {
    var request = new CollectMiniBugReportRequest {Id = id};
    // Tokens that are unknown or empty, such as the middle of "a,,b", map to null and are dropped.
    // For example, "dump_service_input,foo" yields one source.
    request.Sources.AddRange(dumpSources.Split(',')
                                     .Select(GetMiniBugReportSourceForString)
                                     .Where(source => source != null));

    // Null tells CollectAsync that no known source was given, and it skips the collection.
    if (request.Sources.Count == 0)
    {
      return null;
    }
    return request;
  }

  /// <summary>
  /// Exposes the private request builder through the test interface.
  /// </summary>
  CollectMiniBugReportRequest IMiniBugReportModuleTestInterface.CreateCollectMiniBugReportRequest(
      string id,
      string dumpSources)
  {
    return CreateCollectMiniBugReportRequest(id, dumpSources);
  }
}
