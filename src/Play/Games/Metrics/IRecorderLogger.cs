namespace Google.Play.Games.Metrics;

/// <summary>
/// Records the service's events: each has a code and, optionally, a descriptor (which case of
/// the event it was) and a metric (a measured value).
/// </summary>
public interface IRecorderLogger
{
    /// <summary>Records that <paramref name="eventCode"/> happened.</summary>
    void LogInstantEvent(BattlestarEventCode eventCode);

    /// <summary>Records that <paramref name="eventCode"/> happened, with a descriptor.</summary>
    void LogInstantEventWithDescriptor(BattlestarEventCode eventCode, long descriptor);

    /// <summary>Records that <paramref name="eventCode"/> happened, with a descriptor and a metric.</summary>
    void LogInstantEventWithDescriptorAndMetric(BattlestarEventCode eventCode, long descriptorValue, long metric);
}
