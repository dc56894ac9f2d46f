using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API;

/// <summary>
/// Records events with their details.
/// </summary>
public interface ISimpleRecorder
{
    /// <summary>Records an event, with its details when there are any.</summary>
    void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails? details);
}
