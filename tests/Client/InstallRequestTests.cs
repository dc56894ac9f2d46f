using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Google.Hpe.Service.AppShortcuts;
using Google.Play.Games.Service.Emulator.API;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Client;

[Collection(ProgramStages.Name)]
public sealed class InstallRequestTests
{
    private static readonly TimeSpan Timeout = EmulatorVmStandIn.Timeout;

    /// <summary>
    /// The client's request to install an Android game, taken by the IPC handler of the container's active instance
    /// client controller for the signed-in account (saved on an earlier run), goes through the app library to the
    /// account's Android user, which starts the VM (the emulator VM stand-in) and signs the account in there: the game
    /// is installed in that user.
    /// </summary>
    [Fact]
    public async Task TheClientsInstallRequest_InstallsTheGameInTheAccountsAndroidUserInTheVm()
    {
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            services.AddSingleton<IHttpRequestManager>(new TokenEndpoint());
            services.AddSingleton(SavedAccounts.Gateway());
            // The shortcuts' state is kept in the Windows registry: here it is kept nowhere.
            services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
        }, beforeTheStages: provider => SavedAccounts.SaveAsync(provider, "user@example.com").Wait());
        var state = await provider.GetService<IInstancesModule>().ObservableState
            .WaitUntil(s => s.ForegroundInstanceId != null, CancellationToken.None).WaitAsync(Timeout);

        var clientProcess = await AccountRequestTests.ActiveInstanceClientAsync(provider, "user@example.com", state);
        await AccountRequestTests.RequestUntilAnsweredAsync(clientProcess, IpcMethods.InstallGame,
            new InstallGameRequest { PackageName = "com.example.game" });

        var installed = await provider.GetService<IEmulatorModule>().ObservableEmulatorState.WaitUntil(s =>
                s.AndroidUserStates.Values.Any(u => u.Apps.InstalledApps.Any(a => a.PackageName == "com.example.game")),
            CancellationToken.None).WaitAsync(Timeout);
        var user = installed.AndroidUserStates.Values.Single(u => u.Apps.InstalledApps.Any(a => a.PackageName == "com.example.game"));
        Assert.Equal(AndroidInstallSession.Types.Finished.Types.Result.Success,
            user.AndroidInstallSessions.InstallSessions.Single().Finished.Result);
    }

    /// <summary>
    /// The OAuth servers the Android user's sign-in asks (the token bootstrap's address is fixed in the code): a
    /// refresh token is exchanged for an access token, and a device's auth code is made for the refresh token sent.
    /// </summary>
    private sealed class TokenEndpoint : IHttpRequestManager
    {
        public Task<TResponse> SendPostUrlEncodedAsync<TResponse>(string url,
            IEnumerable<KeyValuePair<string, string>> requestBodyFormParams,
            Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken = default)
        {
            var form = requestBodyFormParams.ToDictionary(p => p.Key, p => p.Value);
            return parseResponse(form["grant_type"] != "refresh_token"
                ? new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = JsonContent.Create(new { error = "unsupported_grant_type" }) }
                : new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new Dictionary<string, object>
                    {
                        ["access_token"] = "access-" + form["refresh_token"], ["expires_in"] = 3600, ["token_type"] = "Bearer",
                    }),
                });
        }

        public Task<TResponse> SendHeadAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse,
            CancellationToken cancellationToken = default) => throw new HttpRequestException("No server at " + url);

        public Task<TResponse> SendGetAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse,
            CancellationToken cancellationToken = default) => throw new HttpRequestException("No server at " + url);

        public Task<TResponse> SendPostJsonAsync<TResponse>(string url, string jsonPostBody,
            Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken = default)
        {
            if (!url.EndsWith("/tokenbootstrap"))
            {
                throw new HttpRequestException("No server at " + url);
            }

            var request = JsonDocument.Parse(jsonPostBody).RootElement;
            return parseResponse(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new
                {
                    token = $"code-{request.GetProperty("device_id")}-{request.GetProperty("refresh_token")}",
                }),
            });
        }
    }
}
