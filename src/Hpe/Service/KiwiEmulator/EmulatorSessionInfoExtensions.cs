using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Turns an emulator launch session into the details its launch and exit metrics carry.
    /// </summary>
    public static class EmulatorSessionInfoExtensions
    {
        /// <summary>
        /// Copies the session's identity, launch type, result, stopping reason and boot progress,
        /// and the length of each timed step; a step never timed counts 0 ms.
        /// </summary>
        public static EmulatorLaunchDetails ConvertToEmulatorLaunchDetails(this EmulatorSessionInfo sessionInfo) =>
            new()
            {
                SessionId = sessionInfo.SessionId,
                LaunchType = (int)sessionInfo.LaunchType,
                LaunchResult = (int)sessionInfo.Result,
                StoppingReason = (int)sessionInfo.StoppingReason,
                AndroidBootProgress = sessionInfo.AndroidBootProgress,
                TotalLaunchDurationMs = sessionInfo.TotalLaunchDuration?.LengthMs ?? 0,
                PreLaunchDurationMs = sessionInfo.PreLaunchTiming?.TotalDuration?.LengthMs ?? 0,
                UserdataPreparationDurationMs = sessionInfo.PreLaunchTiming?.UserdataPreparationDuration?.LengthMs ?? 0,
                ConfigurationDurationMs = sessionInfo.PreLaunchTiming?.ConfigurationDuration?.LengthMs ?? 0,
                MemoryPolicyDurationMs = sessionInfo.PreLaunchTiming?.MemoryPolicyDuration?.LengthMs ?? 0,
                LogCleanupDurationMs = sessionInfo.PreLaunchTiming?.LogCleanupDuration?.LengthMs ?? 0,
                LaunchDurationMs = sessionInfo.LaunchTiming?.TotalDuration?.LengthMs ?? 0,
                KiwiVmConnectionDurationMs = sessionInfo.LaunchTiming?.KiwiVmConnectionDuration?.LengthMs ?? 0,
                PcsConnectionDurationMs = sessionInfo.LaunchTiming?.PcsConnectionDuration?.LengthMs ?? 0,
            };
    }
}
