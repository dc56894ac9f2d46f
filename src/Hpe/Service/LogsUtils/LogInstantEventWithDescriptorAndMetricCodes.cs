namespace Google.Hpe.Service.LogsUtils;

/// <summary>
/// Recorder event codes logged with a descriptor and a metric, cast to
/// <c>BattlestarEventCode</c> by the callers. The numbers are this program's own choice; they
/// sit apart from the codes the code base names directly.
/// </summary>
public enum LogInstantEventWithDescriptorAndMetricCodes
{
    /// <summary>
    /// The launch mode was chosen. Descriptor: the <c>BssProgramStage</c>; metric: milliseconds
    /// since the process started.
    /// </summary>
    BssInitializedLaunchMode = 39001,

    /// <summary>
    /// Tear-down of the run-app stage started. Descriptor: the current stage; metric:
    /// milliseconds since the process started.
    /// </summary>
    BssTearDownRunAppStageStarted = 39002,
}
