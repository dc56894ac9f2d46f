/*
 * Gives the reasons a background trace is skipped. Unknown is the zero value, so an unset value
 * reads as Unknown.
 */
namespace Google.Hpe.Service.BackgroundTrace
{
    public enum BackgroundTraceSkipReason
    {
        Unknown,
        DisabledByFlag,
        EmulatorNotRunning,
        NoUnhealthyMetrics,
        Throttled,
        DiagnosticsDisabled,
    }
}
