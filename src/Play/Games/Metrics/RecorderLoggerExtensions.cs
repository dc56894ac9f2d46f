using System;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Play.Games.Metrics;

/// <summary>
/// Forms of recording an event that carry a descriptor or a metric in the event's
/// <see cref="RecordDetails"/> (<see cref="RecordDetails.EventDescriptor"/>,
/// <see cref="RecordDetails.MetricValue"/>), so that any <see cref="ISimpleRecorder"/> can record them.
/// The caller's details are copied, never changed.
/// </summary>
public static class RecorderLoggerExtensions
{
    /// <summary>Records <paramref name="eventCode"/> with a measured value (often milliseconds).</summary>
    public static void LogInstantEventWithMetric(this ISimpleRecorder recorder, BattlestarEventCode eventCode,
        long metricValueMs, RecordDetails? recordDetails = null)
    {
        var details = CopyOf(recordDetails);
        details.MetricValue = ToMetricValue(metricValueMs);
        recorder.LogInstantEvent(eventCode, details);
    }

    /// <summary>Records <paramref name="eventCode"/> with a measured unsigned value, such as a timed duration's length.</summary>
    public static void LogInstantEventWithMetric(this ISimpleRecorder recorder, BattlestarEventCode eventCode,
        ulong metricValueMs, RecordDetails? recordDetails = null) =>
        recorder.LogInstantEventWithMetric(eventCode, (long)Math.Min(metricValueMs, long.MaxValue), recordDetails);

    /// <summary>Records <paramref name="eventCode"/> with a measured value, for the app <paramref name="packageName"/>.</summary>
    public static void LogInstantEventWithMetric(this ISimpleRecorder recorder, BattlestarEventCode eventCode,
        long metricValueMs, string packageName)
    {
        recorder.LogInstantEventWithMetric(eventCode, metricValueMs,
            new RecordDetails { PackageDetails = new PackageDetails { PackageName = packageName ?? "" } });
    }

    /// <summary>Records that something measured by <paramref name="eventCode"/> lasted <paramref name="durationMs"/> ms.</summary>
    public static void LogDurationEvent(this ISimpleRecorder recorder, BattlestarEventCode eventCode, long durationMs,
        RecordDetails? recordDetails = null)
    {
        recorder.LogInstantEventWithMetric(eventCode, durationMs, recordDetails);
    }

    /// <summary>Records <paramref name="eventCode"/> with a descriptor (which case of the event it was).</summary>
    public static void LogInstantEventWithDescriptor(this ISimpleRecorder recorder, BattlestarEventCode eventCode,
        long descriptor, RecordDetails? recordDetails = null)
    {
        if (recorder is IRecorderLogger logger)
        {
            logger.LogInstantEventWithDescriptor(eventCode, descriptor, recordDetails);
            return;
        }

        var details = CopyOf(recordDetails);
        details.EventDescriptor = descriptor;
        recorder.LogInstantEvent(eventCode, details);
    }

    /// <summary>Records <paramref name="eventCode"/> with <paramref name="value"/> as its descriptor.</summary>
    public static void LogInstantEventWithDescriptor(this IRecorderLogger recorderLogger, BattlestarEventCode eventCode,
        long value) =>
        recorderLogger.LogInstantEventWithDescriptor(eventCode, value, recordDetails: null);

    /// <summary>Records the error event <paramref name="eventCode"/>; the error's code is its descriptor.</summary>
    public static void LogInstantEventWithDescriptor(this ISimpleRecorder recorder, BattlestarEventCode eventCode,
        int errorType, RecordDetails? details = null)
    {
        recorder.LogInstantEventWithDescriptor(eventCode, (long)errorType, details);
    }

    /// <summary>Records the storage error event <paramref name="eventCode"/>; <paramref name="errorType"/> is its descriptor.</summary>
    public static void LogInstantEventWithDescriptor(this ISimpleRecorder recorder, BattlestarEventCode eventCode,
        AuthBridgeErrorType errorType, RecordDetails? details = null)
    {
        recorder.LogInstantEventWithDescriptor(eventCode, (long)errorType, details);
    }

    private static RecordDetails CopyOf(RecordDetails? recordDetails) =>
        recordDetails?.Clone() ?? new RecordDetails();

    /// <summary>The details keep the metric in 32 bits: larger values are recorded as the nearest limit.</summary>
    private static int ToMetricValue(long metric) =>
        (int)Math.Clamp(metric, int.MinValue, int.MaxValue);
}
