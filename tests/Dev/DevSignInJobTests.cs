using System.Diagnostics;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Service.Dev;
using Google.Hpe.Service.Errors;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Dev;

[Collection(RemoteServersCollection.Name)]
public class DevSignInJobTests
{
    private readonly RemoteServersStandIn _servers;

    public DevSignInJobTests(RemoteServersStandIn servers) => _servers = servers;

    /// <summary>
    /// The developer tray's "Launch emulator with sign-in" (the tray is WPF: the sign-in module's call it makes), with
    /// no account yet: the sign-in page opens in the browser (this test) on the servers' stand-in, the account is
    /// onboarded, the emulator (the VM stand-in) starts, its system Android user is given the account with the auth
    /// code the servers' stand-in computes from the account's token, and the emulator's window is shown.
    /// </summary>
    [Fact(Skip = BuildTimeConstants.IsDevEmulator ? null
        : "A job of the developer edition: dotnet test tests/Google.Hpe.Service.Tests.csproj -p:DevEmulator=true")]
    public async Task LaunchEmulatorWithSignIn_SignsInGivesTheSystemUserTheAccount_AndShowsTheEmulator()
    {
        var authCodeUrl = Settings.Default.AndroidAuthCodeUrl;
        Settings.Default.AndroidAuthCodeUrl = _servers.HttpBaseUrl + "/v1/tokenbootstrap";
        try
        {
            await using var provider = EmulatorVmStandIn.Create(services =>
            {
                // The sign-in opens its page in the browser through Windows' shell: here the browser is this test.
                services.AddSingleton<ILoginHandler>(p => new LoginHandler(p.GetRequiredService<IRecorderModule>(),
                    p.GetRequiredService<IPhenotypeModule>(), p.GetRequiredService<IHttpRequestManager>(),
                    p.GetRequiredService<IClock>(), p.GetRequiredService<ISocketManager>(),
                    p.GetRequiredService<IAccountsDetailsProvider>(), new Browser(),
                    p.GetRequiredService<MutableObservable<ErrorCode?>>(),
                    p.GetRequiredService<IBssConfigurationProvider>().DefaultAccessTokenScopes));
            }, _servers);

            provider.GetService<IDevSignInModule>().GetController().LaunchEmulatorWithSignIn();

            var shown = await provider.GetService<IEmulatorModule>().ObservableEmulatorState
                .WaitUntil(s => s.KiwiVmState?.WindowState?.IsVisible() == true, CancellationToken.None)
                .WaitAsync(EmulatorVmStandIn.Timeout);
            var account = Assert.Single(
                (await provider.GetService<IAccountsModule>().AccountsState.GetCurrentStateAsync(default)).Accounts.Values);
            Assert.True(account.IsOnboarded);
            Assert.Equal(new[] { account.Email },
                shown.SystemAndroidUserState()!.AndroidAccounts.Accounts.Select(a => a.AccountEmail));
        }
        finally
        {
            Settings.Default.AndroidAuthCodeUrl = authCodeUrl;
        }
    }

    /// <summary>The user's browser: it opens the page it is started with, following its redirects.</summary>
    private sealed class Browser : IProcessUtil
    {
        private readonly HttpClient _client = new();

        public Process? StartWithFocus(ProcessStartInfo startInfo, out bool tookForeground)
        {
            _ = _client.GetAsync(startInfo.FileName);
            tookForeground = true;
            return null;
        }
    }
}
