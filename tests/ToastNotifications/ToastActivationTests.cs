using Google.Hpe.Service.Launch;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Client;
using Google.Hpe.Service.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.ToastNotifications;

[Collection(ProgramStages.Name)]
public class ToastActivationTests
{
    /// <summary>
    /// A click on a server toast while the program runs: Windows starts the program for it, and the instance it
    /// starts hands its command line to the running one, whose toast activation opens the toast's link in the client
    /// (with no client running, the link is kept for the client to open as it starts).
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task AClickOnAServerToastWhileTheProgramRuns_OpensItsDeepLink()
    {
        const string deepLink = "googleplaygames://deeplink/details?id=com.game";
        // A server toast's arguments, the link's '=' escaped as the toast arguments escape it.
        var click = $"type=Server;defaultAction=Protocol;defaultDeepLinkUrl={deepLink.Replace("=", "%3D")}";
        await using var provider = AccountRequestTests.SignedInProgram();
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        var dispatcher = provider.GetService<ICommandDispatcher>();
        var stageManager = provider.GetService<IStageManager>();
        await ProgramStages.ActivateAllAsync();
        // The program's own start, then the command line of the instance Windows starts for the click.
        dispatcher.DispatchCommand(new LaunchArgs(Array.Empty<string>()), stageManager);

        dispatcher.DispatchCommand(new LaunchArgs(new[] { "-ToastActivated", click }), stageManager);

        var runtimeSettings = provider.GetService<IRuntimeSettingsModule>();
        for (var i = 0; i < 300 && runtimeSettings.ContinuationDeepLink != deepLink; i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(deepLink, runtimeSettings.ContinuationDeepLink);
    }
}
