namespace Google.Play.Games.Metrics;

/// <summary>
/// Codes of events that parts of the service name apart from <see cref="BattlestarEventCode"/>; each
/// has the number of the <see cref="BattlestarEventCode"/> it is recorded as (callers cast it).
/// </summary>
public enum BssEventCode
{
    /// <summary>No event.</summary>
    Unknown = BattlestarEventCode.Unknown,

    /// <summary>The feedback window was opened.</summary>
    LeFeedbackLaunch = BattlestarEventCode.LeFeedbackLaunch,
}
