using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.V1;
using V1 = Google.Hpe.Service.V1;
using Xunit;
using Result = Google.Hpe.Service.V1.AndroidInstallSession.Types.Finished.Types.Result;
using QueueStatus = Google.Hpe.Service.V1.AndroidInstallSession.Types.InstallQueueStatus;

namespace Google.Hpe.Service.Tests.AppLibrary;

public class InstallSessionStateTests
{
    [Theory]
    [InlineData(Result.Applied, false)]
    [InlineData(Result.Success, false)]
    [InlineData(Result.Failed, true)]
    [InlineData(Result.InstallAborted, true)]
    public void AFinishedSessionFailedUnlessItWasAppliedOrSucceeded(Result result, bool failed)
    {
        var session = new AndroidInstallSession { Finished = new() { Result = result } };

        Assert.True(session.IsFinished());
        Assert.False(session.IsInstalling());
        Assert.Equal(failed, session.IsFailed());
    }

    [Fact]
    public void ARunningSessionProgressesUntilTheQueueCancelsIt()
    {
        var session = new AndroidInstallSession { Downloading = new(), InstallQueueStatus = QueueStatus.Downloading };
        Assert.True(session.IsDownloading());
        Assert.True(session.IsInstallProgressing());

        session.InstallQueueStatus = QueueStatus.UserCanceled;
        Assert.False(session.IsInstallProgressing());
        Assert.False(session.IsFailed());
    }

    [Fact]
    public void OnlyAnInstalledNonSystemAppIsUserInstalled()
    {
        var installedGame = new SingleApp { InstalledApp = new LibraryApp(new V1.App { PackageName = "a.game" }) };
        var systemApp = new SingleApp { InstalledApp = new LibraryApp(new V1.App { PackageName = "a.sys", IsSystemApp = true }) };
        var installing = new SingleApp { UserInitiatedInstall = new() };

        Assert.True(installedGame.IsUserInstalled());
        Assert.True(systemApp.IsInstalled());
        Assert.False(systemApp.IsUserInstalled());
        Assert.False(installing.IsInstalled());
    }
}
