using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using static Google.Hpe.Service.Tests.AppSession.AppSessionTests;

namespace Google.Hpe.Service.Tests.AppSession;

/// <summary>
/// The job "gameplay crash": a game launched through the container's app session module runs on the emulator VM
/// stand-in, which hangs; the program's health monitoring stops it as unhealthy, and the gameplay crash module (as its
/// stage's eager services start it) shows its dialog. The session manager manager (WPF) stands in as in
/// <see cref="AppSessionTests"/>.
/// </summary>
[Collection(EmulatorVmStandIn.Name)]
public class GameplayCrashTests
{
    [Fact]
    public async Task AVmThatHangsUnderARunningGameIsStoppedAsUnhealthy_AndTheCrashDialogShows()
    {
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            HungVm.RunTimersFast(services);
            services.RemoveAll<IAppSessionManagerManager>();
            services.AddSingleton<IAppSessionManagerManager>(provider =>
                new SessionWindows(provider.GetRequiredService<IAppSessionScope.IFactory>()));
        });
        await LaunchTheGameAsync(provider);
        var sessions = provider.GetService<IAppSessionModule>();
        Assert.True(sessions.ObservableAppSessionModuleState.GetCurrentState().AppSessions().Single().IsRunning());

        HungVm.Hang(provider);

        var calls = CallRecorder.Of(provider.GetService<IDialogService>()).Calls;
        DialogModel[] Dialogs()
        {
            lock (calls)
            {
                return calls.Where(c => c.Method == nameof(IDialogService.ShowThemedDialogAsync))
                    .Select(c => (DialogModel)c.Args[0]!).ToArray();
            }
        }
        for (var i = 0; i < 600 && Dialogs().Length == 0; i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(new[] { (StringResources.GameCrashErrorText, StringResources.TryAgainErrorText) },
            Dialogs().Select(d => (d.Header, d.Body)).ToArray());
    }
}
