using Google.Hpe.Service.Client;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;
using Xunit;

namespace Google.Hpe.Service.Tests.ToastNotifications;

[Collection(ProgramStages.Name)]
public class ToastActivationTests
{
    [Fact]
    public async Task AClickOnAServerToastOpensItsDeepLinkInTheClient()
    {
        const string deepLink = "googleplaygames://deeplink/details?id=com.game";
        // A server toast's arguments, the link's '=' escaped as the toast arguments escape it.
        var click = $"type=Server;defaultAction=Protocol;defaultDeepLinkUrl={deepLink.Replace("=", "%3D")}";
        // As Windows starts the program for a click on one of its toasts.
        var commandLine = new[] { "-ToastActivated", click };
        ToastNotificationManagerCompat.CommandLineArgs = () => commandLine.Prepend("service.exe").ToArray();
        try
        {
        // The client module stands for the client: its controller waits on the app library, whose key file is
        // protected through Windows (DPAPI) and so can't be made here.
            var client = CallRecorder.Of<IClientModule>();
            await using var provider = BssServiceProviderTests.Create(s => s.AddSingleton(client), commandLine);
            await ProgramStages.ActivateAllAsync();

            provider.GetService<ICommandDispatcher>()
                .DispatchCommand(provider.GetService<LaunchArgs>(), provider.GetService<IStageManager>());

            var calls = CallRecorder.Of(client).Calls;
            for (var waited = 0; !calls.Any() && waited < 300; waited++)
            {
                await Task.Delay(100);
            }
            var open = Assert.Single(calls);
            Assert.Equal((nameof(IClientModule.OpenDeepLinkAsync), deepLink), (open.Method, open.Args[0]));
            Assert.Contains(CallRecorder.Of(provider.GetService<IStageManager>()).Calls, c => c.Method == "EnsureVisible");
        }
        finally
        {
            ToastNotificationManagerCompat.CommandLineArgs = Environment.GetCommandLineArgs;
        }
    }
}
