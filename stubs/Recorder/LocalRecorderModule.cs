// Stand-in for the maker's recorder library and the metrics server it uploads events to, which can't be had
// here: each event is written as a line of the log instead of being uploaded; nothing leaves this machine.
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Play.Games.Service.Recorder;

/// <summary>
/// The recorder of this program. The metrics server that events are normally uploaded to cannot
/// be reached from here, so each event is recorded locally, as a line of the log (code, descriptor,
/// metric and the size of the details; the details' values stay out of the log). A descriptor or metric
/// carried in the details (<see cref="RecordDetails.EventDescriptor"/>, <see cref="RecordDetails.MetricValue"/>)
/// is logged as one. High-frequency events are counted per code and descriptor: the first of each is logged,
/// and all counts are logged when the recorder shuts down. After <see cref="ShutDownRecorder"/>, events are dropped.
/// </summary>
public sealed class LocalRecorderModule : IRecorderModule
{
    private static readonly Logger _log = Logger.ForTag("Recorder");

    private readonly LocalRecorderLogger _globalRecorderLogger;
    private readonly ConcurrentDictionary<(BattlestarEventCode EventCode, long? Descriptor), long>
        _highFrequencyCounts = new();
    private readonly RecorderState _recorderState = new();
    private Scoped<IRecorderState>? _scopedRecorderState;
    private int _shutDown;
    private IAccountController? _globalRecorderAccountPreference;

    /// <summary>Constructor.</summary>
    public LocalRecorderModule()
    {
        _globalRecorderLogger = new LocalRecorderLogger(this);
    }

    /// <inheritdoc />
    public IRecorderLogger GlobalRecorderLogger => _globalRecorderLogger;

    /// <summary>One recorder state for the life of the program, made the first time it is asked for.</summary>
    public Scoped<IRecorderState> RecorderState =>
        LazyInitializer.EnsureInitialized(ref _scopedRecorderState,
            () => TopLevelScope.Instance.WhenActive<IRecorderState>(() => _recorderState));

    /// <inheritdoc />
    /// <remarks>Its events are recorded as the global logger's are.</remarks>
    public IRecorderLogger GetAccountRecorderLogger(IAccountController account) => new LocalRecorderLogger(this);

    /// <inheritdoc />
    /// <remarks>Events are recorded locally without the account, so the preference is only kept.</remarks>
    public void SetGlobalRecorderAccountPreference(IAccountController account)
    {
        if (!ReferenceEquals(Interlocked.Exchange(ref _globalRecorderAccountPreference, account), account))
        {
            _log.Info("Global recorder events now follow the foreground account.");
        }
    }

    /// <summary>Whether <see cref="ShutDownRecorder"/> was called.</summary>
    internal bool IsShutDown => Volatile.Read(ref _shutDown) != 0;

    /// <inheritdoc />
    public void ShutDownRecorder(IScopeInvalidationReason reason)
    {
        if (Interlocked.Exchange(ref _shutDown, 1) == 0)
        {
            foreach (var ((eventCode, descriptor), count) in _highFrequencyCounts.OrderBy(e => e.Key.EventCode))
            {
                _log.Info($"high-frequency event {eventCode} ({(int)eventCode})",
                    descriptor is { } d ? $"descriptor {d}" : "", $"count {count}");
            }

            _log.Info($"Recorder shut down ({reason?.GetType().Name}).");
        }
    }

    /// <summary>Records one event, unless the recorder is shut down.</summary>
    /// <returns>Whether the event was recorded.</returns>
    internal bool Record(BattlestarEventCode eventCode, long? descriptor, long? metric,
        RecordDetails? recordDetails = null)
    {
        if (IsShutDown)
        {
            _log.Debug($"Recorder shut down; dropped event {eventCode}.");
            return false;
        }

        if (descriptor is null && recordDetails is { EventDescriptor: not 0 })
        {
            descriptor = recordDetails.EventDescriptor;
        }

        if (metric is null && recordDetails is { MetricValue: not 0 })
        {
            metric = recordDetails.MetricValue;
        }

        _log.Info($"event {eventCode} ({(int)eventCode})",
            descriptor is { } d ? $"descriptor {d}" : "",
            metric is { } m ? $"metric {m}" : "",
            recordDetails is null ? "" : $"details of {recordDetails.CalculateSize()} bytes");
        return true;
    }

    /// <summary>Counts one occurrence of a high-frequency event, unless the recorder is shut down.</summary>
    /// <returns>The event's count so far; 0 when it was dropped.</returns>
    internal long Increment(BattlestarEventCode eventCode, long? descriptor)
    {
        if (IsShutDown)
        {
            return 0;
        }

        var count = _highFrequencyCounts.AddOrUpdate((eventCode, descriptor), 1, (_, c) => c + 1);
        if (count == 1)
        {
            _log.Info($"high-frequency event {eventCode} ({(int)eventCode}) first seen",
                descriptor is { } d ? $"descriptor {d}" : "");
        }

        return count;
    }

    private sealed class LocalRecorderLogger : IRecorderLogger
    {
        private readonly LocalRecorderModule _module;

        public LocalRecorderLogger(LocalRecorderModule module)
        {
            _module = module;
        }

        public void LogInstantEvent(BattlestarEventCode eventCode) =>
            _module.Record(eventCode, null, null);

        public void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails? recordDetails) =>
            _module.Record(eventCode, null, null, recordDetails);

        public void LogInstantEventWithDescriptor(BattlestarEventCode eventCode, long descriptor,
            RecordDetails? recordDetails = null) =>
            _module.Record(eventCode, descriptor, null, recordDetails);

        public void LogInstantEventWithDescriptorAndMetric(BattlestarEventCode eventCode, long descriptorValue,
            long metric, RecordDetails? recordDetails = null) =>
            _module.Record(eventCode, descriptorValue, metric, recordDetails);

        public void IncrementHighFrequencyEvent(BattlestarEventCode eventCode) =>
            _module.Increment(eventCode, null);

        public void IncrementHighFrequencyEventWithDescriptor(BattlestarEventCode eventCode, long descriptor) =>
            _module.Increment(eventCode, descriptor);

        // This recorder uploads nothing, so it never holds an upload token.
        public IStateObservable<string?> RecorderAuthToken { get; } = new MutableObservable<string?>(null).AsStateObservable;
    }
}
