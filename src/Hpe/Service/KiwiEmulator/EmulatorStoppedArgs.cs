/*
 * Event data carried when the emulator stops: exit code and method, which startup milestones were
 * reached, health and stopping codes, uptime and image contents. The setters are internal, so only
 * this assembly fills them in.
 */
using Google.Play.Games.Metrics;
using System;

namespace Google.Hpe.Service.KiwiEmulator
{
    public class EmulatorStoppedArgs : EventArgs
    {
        public int ExitCode { get; internal set; }
        public EmulatorExitMethod ExitMethod { get; internal set; }
        public bool HasGfxstreamInitialized { get; internal set; }
        public bool HasPcsConnected { get; internal set; }
        public int HealthStatus { get; internal set; }
        public string? MiscImgContents { get; internal set; }
        public bool ShuttingDown { get; internal set; }
        public int StoppingReason { get; internal set; }
        public ulong UpTime { get; internal set; }
    }
}
