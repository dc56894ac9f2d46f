namespace Google.Play.Games.Metrics;

/// <summary>
/// Codes of the metrics the service records with an event, for events whose metric names what was
/// measured rather than holding a measured value.
/// </summary>
public static class BattlestarEventMetricCode
{
    /// <summary>The metric of the Windows notification setting event: whether notifications are enabled.</summary>
    public const long MobilePlayGamesInstinstanteventmetric_windows_notification_setting_is_enabled = 1;
}
