using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Google.Play.Games.Metrics;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using LogPrivacy = Google.Hpe.Utils.Logging.PrivacyLevel;
using Strings = System.Runtime.CompilerServices.FormattableStringFactory;

namespace Google.Hpe.Service.AppLibrary.Metrics
{
  /// <summary>
  /// <para>Serves as the base class for the IInstallEventStreamProcessors used to verify the app
  /// library install event sequence and log the LiveOps_AppLibrary_VerifyInstallLifecycleSuccess
  /// and LiveOps_AppLibrary_VerifyInstallLifecycleFailure events.</para>
  ///
  /// <para>Not thread safe (thread safety must be at a higher level, i.e. since this is a processor
  /// that is made up of a pipeline of processors, thread safety is left to the PipelineProcessor
  /// that is used to aggregate the array of processors together).</para>
  /// </summary>
  /// <remarks>
  /// Derived classes must implement ProcessFailure to generate the correct failure type-specific
  /// processing info
  /// </remarks>
  internal abstract class AppLibraryRecorderEventStreamProcessorBase : IInstallEventStreamProcessor
  {
    /// <summary>
    /// Generates the event processing info for the flow failure events which should be recorded
    /// The second parameter represents the last event the processor received.
    /// </summary>
    protected abstract IEnumerable<InstallEventProcessingInfo> ProcessFailure(
        InstallEventSequenceFailureTypeWrapper.Types.InstallEventSequenceFailureType failureType,
        EventWithTrace lastEvent);

    internal delegate IEnumerable<InstallEventProcessingInfo> ProcessFailureDelegate(
        InstallEventSequenceFailureTypeWrapper.Types.InstallEventSequenceFailureType failureType,
        EventWithTrace lastEvent);

    internal struct EventWithTrace
    {
      public InstallEventProcessingInfo InstallEventInfo { get; }
      /// <summary>
      /// Nullable so the trace can be dropped after first use, and a cleared trace trims to an
      /// empty string.
      /// </summary>
      public StackTrace? StackTrace { get; private set; }
      public EventWithTrace(InstallEventProcessingInfo installEventInfo, StackTrace? stackTrace)
      {
        InstallEventInfo = installEventInfo;
        StackTrace = stackTrace;
      }

      /// <summary>
      /// To save memory we drop the stack trace after it's been used the first time.
      /// </summary>
      public void ClearStackTrace()
      {
        StackTrace = null;
      }
    }

    /// <summary>
    /// <para>State for the processor which is comprised of PackageEventTrackers which each track
    /// the state of the app library install event sequence on a per package basis.</para>
    ///
    /// <para>The InstallEventStreamProcessorDriver guarantees thread safety for each process,
    /// however because the processors are created for each request, but the EventListener for the
    /// Battlestar event processing pipeline is shared across all threads, internal mutex is used to
    /// guard this state, since synchronizing on a member like _log is brittle.</para>
    /// </summary>
    private readonly Dictionary<string, PackageEventTracker> _packages =
        new Dictionary<string, PackageEventTracker>();

    private readonly object _packagesMutex = new object();

    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>Terminal events in the install lifecycle flow.</summary>
    internal static readonly HashSet<BattlestarEventCode> _installLifecycleTerminalEvents =
        new HashSet<BattlestarEventCode>
        {
        BattlestarEventCode.EvRt30021InstallCompleted,
        BattlestarEventCode.EvRt30023InstallFailed,
        BattlestarEventCode.EvRt30048InstallCancelled,
        BattlestarEventCode.EvRt30122InstallErrored,
        BattlestarEventCode.EvRt30024InstallVerificationFailure,
        };

    /// <summary>
    /// Public accessor used primarily for porting clients from UnityMetrics.TrimStack to Battlestar
    /// </summary>
    public static string TrimStackTrace(StackTrace stackTrace)
    {
      if (stackTrace == null)
      {
        return "";
      }
      // Skips the first two frames, which belong to the stack-trace capture and this helper's
      // caller inside the processor, not to the code that raised the event.
      IEnumerable<string> trimmedStackTrace =
        Regex.Split(stackTrace.ToString(), "\r\n|\r|\n").Skip(2);
      return string.Join(Environment.NewLine, trimmedStackTrace);
    }

    protected AppLibraryRecorderEventStreamProcessorBase()
    {
    }

    /// <summary>
    /// <para>Checks if expected eventCode is contained within the |_eventSequence| tracking the
    /// sequence of eventCodes.</para>
    ///
    /// <para>If the eventCode is found in the _eventSequence, and it's not the first occurence of
    /// the event in the |_eventSequence|, then it will remove the first occurence of the eventCode
    /// from the _eventSequence list to allow for subsequent occurrences of the same event to be
    /// validated</para>
    /// </summary>
    /// <param name="installEventInfo"> installEventInfo containing eventCode eventParams, etc. </param>
    /// <returns>
    /// <para>InstallEventSequenceProcessingInfo containing the
    /// InstallEventSequenceProcessingFlowResult and the InstallEventSequenceFailureType
    /// if the flow fails.</para>
    ///
    /// <para>In the event a failure has been encountered, then buffered metrics recorded before an
    /// install was initiated are cleared, and the current and all
    /// next metrics are passed through until another app library installation is initiated.</para>
    /// </returns>
    public IEnumerable<InstallEventProcessingInfo> ProcessNextEvent(
        InstallEventProcessingInfo installEventInfo)
    {
      // Only the install-started event and the terminal events are tracked; every other event
      // yields null, meaning nothing to record.
      if (installEventInfo == null || !IsInstallLifecycleEvent(installEventInfo.EventCode))
      {
        return null;
      }

      var eventCode = installEventInfo.EventCode;
      var packageName = installEventInfo.PackageName;
      var installId = installEventInfo.InstallId;

      // Captured once per event, so the failure report and the tracker share the same trace.
      var stackTrace = new StackTrace();

      if (string.IsNullOrEmpty(packageName))
      {
        _log.Error(
            Strings.Create("Expected package name for eventCode {0}:", eventCode),
            Strings.Create("{0}{1}", Environment.NewLine, TrimStackTrace(stackTrace)));
        // A missing package name is reported as a sequence failure. A missing installId, below, is
        // only logged and dropped, because there is no key to track it under.
        return ProcessFailure(
          InstallEventSequenceFailureTypeWrapper.Types.InstallEventSequenceFailureType.
          MissingPackageName,
          new EventWithTrace(installEventInfo, stackTrace));
      }

      if (string.IsNullOrEmpty(installId))
      {
        _log.Error(
            Strings.Create(
              "Expected installId for package name {0} and eventCode {1}:", packageName, eventCode),
            Strings.Create("{0}{1}", Environment.NewLine, TrimStackTrace(stackTrace)));
        return null;
      }

      // Keyed by package and install id, so repeated installs of one package, for example "pkg-1"
      // and "pkg-2", are tracked as separate sequences.
      var fullPackageName = $"{packageName}-{installId}";
      // Trackers persist across calls and are never removed here. The lock guards the shared
      // dictionary against processors on other threads.
      var packageEventTrackerMutexLock =
          Lock.On(_packagesMutex);
      try
      {
        PackageEventTracker packageEventSequence;
        if (!_packages.TryGetValue(fullPackageName, out packageEventSequence))
        {
          packageEventSequence = new PackageEventTracker(packageName, ProcessFailure);
          _packages.Add(fullPackageName, packageEventSequence);
        }
        return packageEventSequence.ProcessNextEvent(installEventInfo, stackTrace);
      }
      finally
      {
        packageEventTrackerMutexLock.Dispose();
      }
    }

    /*
      Called on receipt of shutdown event from InstallEventStreamProcessorDriver
      Will reset tracking such that any metrics captured from this point forward
      are associated with a new flow (there may be a brief delay from when service
      begins shutting down and PlayGames initiating preloads post restart).
      @return InstallEvent containing information about whether any failures occurred
      and all the recorded install metrics recorded prior to this shutdown.
     */
    public IEnumerable<InstallEventProcessingInfo> OnShutdown()
    {
      var packageEventTrackerMutexLock =
          Lock.On(_packagesMutex);
      try
      {
        // ToList runs every tracker's OnShutdown while the lock is held, instead of deferring the
        // work until after the lock is released.
        return _packages.Values.SelectMany((tracker) => tracker.OnShutdown()).ToList();
      }
      finally
      {
        packageEventTrackerMutexLock.Dispose();
      }
    }

    private bool IsInstallLifecycleEvent(BattlestarEventCode eventCode)
    {
      return eventCode == BattlestarEventCode.EvRt30020AppLibraryInstallStartedMetric ||
             _installLifecycleTerminalEvents.Contains(eventCode);
    }
  }
}
