using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Play.Games.Metrics;

/// <summary>
/// Records the service's events: each has a code and, optionally, a descriptor (which case of
/// the event it was), a metric (a measured value) and details.
/// </summary>
public interface IRecorderLogger : ISimpleRecorder
{
    /// <summary>Records that <paramref name="eventCode"/> happened.</summary>
    void LogInstantEvent(BattlestarEventCode eventCode);

    /// <summary>Records that <paramref name="eventCode"/> happened, with a descriptor.</summary>
    void LogInstantEventWithDescriptor(BattlestarEventCode eventCode, long descriptor,
        RecordDetails? recordDetails = null);

    /// <summary>Records that <paramref name="eventCode"/> happened, with a descriptor and a metric.</summary>
    void LogInstantEventWithDescriptorAndMetric(BattlestarEventCode eventCode, long descriptorValue, long metric,
        RecordDetails? recordDetails = null);

    /// <summary>
    /// Counts one occurrence of an event that happens too often to be recorded one by one (a
    /// heartbeat, a volume change); the recorder keeps a count per code.
    /// </summary>
    void IncrementHighFrequencyEvent(BattlestarEventCode eventCode);

    /// <summary>Counts one occurrence of a frequent event; the count is kept per code and descriptor.</summary>
    void IncrementHighFrequencyEventWithDescriptor(BattlestarEventCode eventCode, long descriptor);

    /// <summary>The token the recorder uploads events with; null while it has none.</summary>
    IStateObservable<string?> RecorderAuthToken { get; }
}
