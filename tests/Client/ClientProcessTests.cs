using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Theme.API;
using Google.Hpe.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Client;

[Collection(RemoteServersCollection.Name)]
public class ClientProcessTests
{
    private readonly RemoteServersStandIn _servers;

    public ClientProcessTests(RemoteServersStandIn servers) => _servers = servers;

    /// <summary>
    /// A deep link opened with no client running, for a signed-in account: the program starts the client (its
    /// stand-in, built beside the tests, in place of the real one) and, once the client has the account, sends it the
    /// link.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task ADeepLinkStartsTheClient_AndTheClientIsSentTheLink()
    {
        var clientExecutable = Settings.Default.ClientExecutable;
        Settings.Default.ClientExecutable =
            Path.Combine(AppContext.BaseDirectory, "Client", OperatingSystem.IsWindows() ? "Client.exe" : "Client");
        try
        {
            // The Windows theme, which the WPF module reads, the job object the client is put in and the shortcuts'
            // registry key, Windows'.
            await using var provider = BssServiceProviderTests.Create(services =>
            {
                services.AddSingleton<IThemeModule>(new DarkTheme());
                services.AddSingleton(CallRecorder.Of<IJobObject>());
                services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
            }, _servers.FlagsOverrideArg);
            await ProgramStages.ActivateAllAsync();
            await _servers.SignInAsForegroundAsync(provider);
            await provider.GetService<IInstancesModule>().ObservableState
                .WaitUntil(s => s.ForegroundInstanceId != null).WaitAsync(TimeSpan.FromSeconds(30));
            var client = provider.GetService<IClientModule>();
            const string deepLink = "googleplaygames://deeplink/details?id=com.game";

            await client.OpenDeepLinkAsync(deepLink).WaitAsync(TimeSpan.FromSeconds(30));

            var clientLog = provider.GetService<ILogDirectory>().GetLogFilePath(Settings.Default.ClientLogFileName);
            var sent = $"<- ClientNavigate {{ \"deepLink\": {{ \"url\": \"{deepLink}\" }} }}";
            for (var i = 0; i < 300 && !(File.Exists(clientLog) && Read(clientLog).Contains(sent)); i++)
            {
                await Task.Delay(100);
            }
            Assert.Contains(sent, Read(clientLog));
            await client.StopClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            Settings.Default.ClientExecutable = clientExecutable;
        }
    }

    private sealed class DarkTheme : IThemeModule
    {
        public IAsyncObservable<SystemTheme> ThemeState { get; } = new MutableObservable<SystemTheme>(SystemTheme.Dark);
    }

    /// <summary>The client's log, which the client is still writing.</summary>
    private static string Read(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
