namespace Google.Hpe.Service.LogsUtils;

/// <summary>
/// Event codes recorded with a descriptor and a metric, cast to
/// <see cref="Google.Play.Games.Metrics.BattlestarEventCode"/> when logged. Their values lie
/// outside those of the <see cref="Google.Play.Games.Metrics.BattlestarEventCode"/> members.
/// </summary>
public enum LogInstantEventWithDescriptorAndMetricCodes
{
    /// <summary>The launch mode was chosen; descriptor: the stage, metric: ms since start.</summary>
    BssInitializedLaunchMode = 1001,

    /// <summary>Teardown of the app began; descriptor: the current stage, metric: ms since start.</summary>
    BssTearDownRunAppStageStarted = 1002,
}
