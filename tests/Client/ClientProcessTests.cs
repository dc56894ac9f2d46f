using Google.Hpe.Service.Client;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Service.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;

namespace Google.Hpe.Service.Tests.Client;

public class ClientProcessTests
{
    [Fact]
    public async Task TheClientStartsWithItsPipesAndOpensTheDeepLinkItIsSent()
    {
        // The client's stand-in, built beside the tests; the job object is Windows'.
        var clientExecutable = Settings.Default.ClientExecutable;
        Settings.Default.ClientExecutable =
            Path.Combine(AppContext.BaseDirectory, "Client", OperatingSystem.IsWindows() ? "Client.exe" : "Client");
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.RemoveAll<IJobObject>();
            services.AddSingleton(CallRecorder.Of<IJobObject>());
        });
        using var client = provider.GetService<IClientProcessWrapper.IFactory>().Create("", SystemTheme.Dark);

        Assert.True(client.StartOrResume());
        var answered = new TaskCompletionSource<EmptyResponse>();
        const string deepLink = "googleplaygames://deeplink/details?id=com.game";
        await client.IpcDispatcher.Request(IpcMethods.ClientNavigate,
            new ClientNavigateRequest { DeepLink = new ClientNavigateRequest.Types.DeepLink { Url = deepLink } },
            answered.SetResult);

        await answered.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var clientLog = File.ReadAllText(provider.GetService<ILogDirectory>().GetLogFilePath(Settings.Default.ClientLogFileName));
        Assert.Contains($"<- ClientNavigate {{ \"deepLink\": {{ \"url\": \"{deepLink}\" }} }}", clientLog);
        Assert.Equal(nameof(IJobObject.AddProcess), Assert.Single(CallRecorder.Of(provider.GetService<IJobObject>()).Calls).Method);

        client.Exit();
        await client.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Settings.Default.ClientExecutable = clientExecutable;
    }
}
