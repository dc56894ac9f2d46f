namespace Google.Play.Games.Metrics;

/// <summary>
/// Codes of events of the service's server-driven features; each has the number of the
/// <see cref="BattlestarEventCode"/> it is recorded as (callers cast it).
/// </summary>
public enum ServiceCollectEventId
{
    /// <summary>A server (CRM) notification was shown as a toast.</summary>
    ServerNotificationDisplay = BattlestarEventCode.ServerNotificationDisplay,
}
