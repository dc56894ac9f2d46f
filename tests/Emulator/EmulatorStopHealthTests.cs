using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Xunit;
using Reason = Google.Hpe.Service.Emulator.EmulatorRequestResult.Types.Failure.Types.Reason;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// How the app library reads an emulator that fails or stops: the unhealthy run/stop states its
/// records report, and the failure reason an install or uninstall in flight gets from the stop,
/// which decides whether the data wipe dialog stands in for the generic error dialog.
/// </summary>
public class EmulatorStopHealthTests
{
    [Fact]
    public void AStopMapsToTheFailureReasonOfARequestInFlight()
    {
        Assert.Equal(Reason.MemoryLow, EmulatorRequestResult.StoppingReasonToFailureReason(StoppingReason.Oom));
        // Stops that call for a data wipe give the reasons the install scope's data wipe check knows...
        Assert.Equal(Reason.CorruptStateFoldersDetected,
            EmulatorRequestResult.StoppingReasonToFailureReason(StoppingReason.OverlayfsCorrupt));
        Assert.Equal(Reason.DataWipeRequired,
            EmulatorRequestResult.StoppingReasonToFailureReason(StoppingReason.FvmInfraBlockCorrupted));
        // ...and the disk-full and restricted-update stops those the uninstall scope's check knows.
        Assert.Equal(Reason.InstallFailedInsufficientStorage,
            EmulatorRequestResult.StoppingReasonToFailureReason(StoppingReason.HardDriveFull));
        Assert.Equal(Reason.UpdateIncompatible,
            EmulatorRequestResult.StoppingReasonToFailureReason(StoppingReason.UpdateNotOwnerAuthentication));
        Assert.Equal(Reason.ExceptionOccurredOnEmulatorSide,
            EmulatorRequestResult.StoppingReasonToFailureReason(StoppingReason.HealthFailure));
    }
}
