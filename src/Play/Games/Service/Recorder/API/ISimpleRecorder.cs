using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API;

/// <summary>
/// Records events with optional details.
/// </summary>
public interface ISimpleRecorder
{
    /// <summary>Records that <paramref name="eventCode"/> happened, with optional details.</summary>
    void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails? recordDetails);
}
