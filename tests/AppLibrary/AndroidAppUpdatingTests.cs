using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppLibrary.AndroidAppScopes;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using static Google.Hpe.Service.Tests.AppSession.AppSessionTests;

namespace Google.Hpe.Service.Tests.AppLibrary;

[Collection(EmulatorVmStandIn.Name)]
public class AndroidAppUpdatingTests
{
    private static readonly TimeSpan Timeout = EmulatorVmStandIn.Timeout;

    /// <summary>
    /// The user asks to update a game that runs (on the emulator VM stand-in, its session the app session module's)
    /// while the PC is offline: the update is refused with its dialog, and the game goes on running.
    /// </summary>
    [Fact]
    public async Task AnUpdateRefusedWhileOffline_LeavesTheRunningGameRunning()
    {
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            services.RemoveAll<IAppSessionManagerManager>();
            services.AddSingleton<IAppSessionManagerManager>(provider =>
                new SessionWindows(provider.GetRequiredService<IAppSessionScope.IFactory>()));
            services.RemoveAll<IAppLibrarySystemState>();
            services.AddSingleton(Stand.Of<IAppLibrarySystemState>(("IsOffline", _ => true)));
        });
        var user = await LaunchTheGameAsync(provider);
        var sessions = provider.GetService<IAppSessionModule>();

        var updating = TestScope.CreateActive().Adopt(provider.GetService<IAndroidAppSubscopeFactory.IUpdatingScopeFactory>()
            .Create(new MutableProtoObservable<UpdateState>(new UpdateState { UserRequested = true }), "com.example.game",
                false, Stand.Of<IAppLibraryRecorderWrapper>(), user, user.AndroidUserState)).Scope!;
        // The refusal ends the updating scope and the call with it (the installed game's scope, its caller, answers false).
        await Record.ExceptionAsync(() => updating.UpdateAsync(new UpdateGameRequest { PackageName = "com.example.game" },
            "Example Game").WaitAsync(Timeout));

        var calls = CallRecorder.Of(provider.GetService<IDialogService>()).Calls;
        lock (calls)
        {
            Assert.Contains(calls, c => c.Method == nameof(IDialogService.ShowThemedDialogAsync) &&
                ((DialogModel)c.Args[0]!).Body == StringResources.OfflineWarningTitleText);
        }
        Assert.True(sessions.ObservableAppSessionModuleState.GetCurrentState().AppSessions().Single().IsRunning());
    }
}
