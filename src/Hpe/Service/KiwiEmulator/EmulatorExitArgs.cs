/*
 * Event data for an emulator exit, with settable flags and codes recording how far startup got,
 * how long it ran, and how and why it stopped.
 */
using System;
using Google.Play.Games.Metrics;
namespace Google.Hpe.Service.KiwiEmulator
{
    public class EmulatorExitArgs : EventArgs
    {
        public bool HasPcsConnected { get; set; }
        public bool HasGfxstreamInitialized { get; set; }
        public bool ShuttingDown { get; set; }
        public ulong EmulatorUptimeMs { get; set; }
        public int StoppingReason { get; set; }
        public int HealthStatus { get; set; }
        public string? MiscImgContents { get; set; }
        public long ExitCode { get; set; }
        public EmulatorExitMethod ExitMethod { get; set; }
    }
}
