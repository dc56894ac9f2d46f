using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Xunit;

namespace Google.Hpe.Service.Tests.AndroidUsers;

/// <summary>
/// What an Android user asks the guest (the emulator VM stand-in's) through the container's emulator, once it is ready:
/// the resets of the advertising id and of the purchase auth settings, and an install cancelled while it runs.
/// </summary>
[Collection(EmulatorVmStandIn.Name)]
public class AndroidUserGuestRequestsTests
{
    private static readonly TimeSpan Timeout = EmulatorVmStandIn.Timeout;
    private static readonly AndroidUserId User = new() { Id = 0 };

    /// <summary>
    /// The guest answers each reset with its result; the purchase auth reset's result names the request it answers
    /// (the Android user's kept request is done only when its id comes back) and the user it was for.
    /// </summary>
    [Fact]
    public async Task BothResetsAreAnsweredWithTheirResults_ThePurchaseAuthResetsNamingItsRequest()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var requests = await ReadyAsync(provider);
        var adIdReset = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        provider.GetService<IKiwiEmulatorModule>().ResetAdIdResultReceived += (_, _) => adIdReset.TrySetResult();
        var purchaseAuthReset = new TaskCompletionSource<(int?, ResetPurchaseAuthSettingsResult)>(TaskCreationOptions.RunContinuationsAsynchronously);
        provider.GetService<IEmulatorModule>().ResetPurchaseAuthSettingsResultReceived +=
            (_, args) => purchaseAuthReset.TrySetResult((args.AndroidUserId, args.Data));

        Assert.True(await requests.ResetAdIdAsync(new ResetAdIdRequest { UserId = User }));
        await adIdReset.Task.WaitAsync(Timeout);

        Assert.True(await requests.ResetPurchaseAuthSettingsAsync(new ResetPurchaseAuthSettingsRequest { RequestId = 7, Attempts = 1, UserId = User }));
        var (userId, result) = await purchaseAuthReset.Task.WaitAsync(Timeout);
        Assert.Equal((0, 7L, true), (userId, result.RequestId, result.IsSuccess));
    }

    [Fact]
    public async Task AnInstallCancelledWhileItRunsEndsCancelled_AndTheGameIsNotInstalled()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var requests = await ReadyAsync(provider);
        var emulator = provider.GetService<IEmulatorModule>().ObservableEmulatorState;

        Assert.True(await requests.InstallAsync(new InstallGameRequest { PackageName = "com.example.game", UserId = User }, CancellationToken.None));
        await emulator.WaitUntil(s => Sessions(s)
            .Any(session => session.PackageName == "com.example.game" && session.IsInstallProgressing()), CancellationToken.None).WaitAsync(Timeout);
        Assert.True(await requests.CancelInstallAsync(new CancelInstallRequest { PackageName = "com.example.game", UserId = User }));

        var state = await emulator.WaitUntil(s => Sessions(s)
            .Any(session => session.PackageName == "com.example.game" && session.IsFinished()), CancellationToken.None).WaitAsync(Timeout);
        var session = Sessions(state).Single(s => s.PackageName == "com.example.game");
        Assert.Equal((AndroidInstallSession.Types.InstallQueueStatus.InstallCancelled, AndroidInstallSession.Types.Finished.Types.Result.InstallAborted),
            (session.InstallQueueStatus, session.Finished.Result));
        // Past the time the install takes, it is still not there.
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        Assert.DoesNotContain(emulator.GetCurrentState().AndroidUserStates[0].Apps.InstalledApps, app => app.PackageName == "com.example.game");
    }

    private static IEnumerable<AndroidInstallSession> Sessions(Google.Hpe.Service.Emulator.EmulatorState state) =>
        state.AndroidUserStates.TryGetValue(0, out var user) ? user.AndroidInstallSessions.InstallSessions : Array.Empty<AndroidInstallSession>();

    /// <summary>
    /// The emulator started as the program starts it, and the requests of its users once it is ready and its guest has
    /// told of its first user.
    /// </summary>
    internal static async Task<IEmulatorAndroidUserRequestsController> ReadyAsync(BssServiceProvider provider)
    {
        var module = provider.GetService<IEmulatorModule>();
        var controller = await RunningProgram.ActiveAsync(module.Controller);
        Assert.True(await controller.StartEmulatorAsync(show: false).WaitAsync(Timeout));
        await module.ObservableEmulatorState.WaitUntil(s => s.AndroidUserStates.ContainsKey(0), CancellationToken.None)
            .WaitAsync(Timeout);
        return (IEmulatorAndroidUserRequestsController)await RunningProgram.ActiveAsync(controller.GetEmulatorReadyScope());
    }
}
