namespace Google.Play.Games.Metrics;

/// <summary>
/// Codes of the events of the developer tools of the Play app services (the self-audit window and its runs).
/// </summary>
public static class PlayAppServicesSpec
{
    public const BattlestarEventCode SelfAuditWindowStart = BattlestarEventCode.SelfAuditWindowStart;

    public const BattlestarEventCode SelfAuditWindowEnd = BattlestarEventCode.SelfAuditWindowEnd;

    public const BattlestarEventCode SelfAuditUseStart = BattlestarEventCode.SelfAuditUseStart;

    public const BattlestarEventCode SelfAuditUseEnd = BattlestarEventCode.SelfAuditUseEnd;
}
