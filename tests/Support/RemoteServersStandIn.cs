using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Auth;
using Xunit;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// The remote servers' stand-in (stubs/RemoteServers, built with the tests) run on free localhost ports with a fresh
/// store folder, and a flags overrides file that points the program's gateway and OAuth flags at it.
/// </summary>
public sealed class RemoteServersStandIn : IDisposable
{
    private readonly Process _process;
    private readonly string _signInPageUrl = Google.Hpe.Service.Properties.Settings.Default.SignInPageUrl;
    private readonly string _crashUploadUrl = Google.Hpe.Service.Properties.Settings.Default.CrashUploadUrl;
    private readonly string _androidAuthCodeUrl = Google.Hpe.Service.Properties.Settings.Default.AndroidAuthCodeUrl;

    public RemoteServersStandIn()
    {
        int httpPort = FreePort(), grpcPort = FreePort();
        HttpBaseUrl = $"http://localhost:{httpPort}";
        Store = Directory.CreateTempSubdirectory().FullName;
        var configuration = typeof(RemoteServersStandIn).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "RemoteServers")))
            root = root.Parent!;
        var server = Path.Combine(root.FullName, "stubs", "RemoteServers", "bin", configuration, "net10.0", "RemoteServers.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { server, "--http-port", $"{httpPort}", "--grpc-port", $"{grpcPort}", "--store", Store },
            RedirectStandardOutput = true,
        })!;
        // It says where it listens once it is up.
        Assert.StartsWith("Remote servers stand-in", _process.StandardOutput.ReadLine());
        _process.StandardOutput.ReadToEndAsync();

        FlagsOverridePath = Path.Combine(Store, "flags.json");
        File.WriteAllText(FlagsOverridePath, $$"""
            {
              "authFeature": { "tokenExchangeUrl": "{{HttpBaseUrl}}/token", "revokeTokenUrl": "{{HttpBaseUrl}}/revoke",
                               "signinSuccessUrl": "{{HttpBaseUrl}}/auth/signin/success" },
              "gatewayFeature": { "serverEndpoint": "http://localhost:{{grpcPort}}" }
            }
            """);
        Google.Hpe.Service.Properties.Settings.Default.SignInPageUrl = HttpBaseUrl + "/o/oauth2/auth";
        Google.Hpe.Service.Properties.Settings.Default.CrashUploadUrl = HttpBaseUrl + "/cr/report";
        Google.Hpe.Service.Properties.Settings.Default.AndroidAuthCodeUrl = HttpBaseUrl + "/v1/tokenbootstrap";
    }

    public string HttpBaseUrl { get; }

    /// <summary>The folder where the stand-in keeps uploads.</summary>
    public string Store { get; }

    /// <summary>The program's <c>/flagsoverride</c> argument for it.</summary>
    public string FlagsOverrideArg => $"/flagsoverride={FlagsOverridePath}";

    private string FlagsOverridePath { get; }

    /// <summary>
    /// Signs in as the program does when the user adds an account, with this test as the browser: the sign-in page
    /// redirects to the program's listener, which sends it on to the page it lands on (returned). As a user's request
    /// comes, it comes once the accounts are loaded and the sign-in's handler is up. With <paramref name="email"/>, the
    /// user signs in as that account, not the servers' default one.
    /// </summary>
    public async Task<(Scoped<IAccountController> Account, Uri Landed)> SignInAsync(BssServiceProvider provider,
        string? email = null)
    {
        var accounts = provider.GetService<IAccountsModule>();
        await accounts.AccountsState.GetCurrentStateAsync(default).WaitAsync(TimeSpan.FromSeconds(30));
        await provider.GetService<ILoginHandler>().AsScope().WaitForActivationAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var account = accounts.StartAddAccountFlow(out var signInPage);
        using var browser = new HttpClient();
        var landed = await browser.GetAsync(email == null ? signInPage : new Uri($"{signInPage}&login_hint={email}"));
        return (account, landed.RequestMessage!.RequestUri!);
    }

    /// <summary>Signs in, then the user accepts the terms (onboarding) and the account is the foreground one.</summary>
    public async Task<IAccountController> SignInAsForegroundAsync(BssServiceProvider provider, string? email = null)
    {
        var account = await RunningProgram.ActiveAsync((await SignInAsync(provider, email)).Account);
        account.SetOnboarded();
        account.SetAsForeground();
        await RunningProgram.ActiveAsync(account.GetAuthenticatedScope());
        return account;
    }

    /// <summary>The files the stand-in keeps of one kind (feedback, crash-reports...).</summary>
    public string[] Kept(string kind) =>
        Directory.Exists(Path.Combine(Store, kind)) ? Directory.GetFiles(Path.Combine(Store, kind)) : Array.Empty<string>();

    public void Dispose()
    {
        Google.Hpe.Service.Properties.Settings.Default.SignInPageUrl = _signInPageUrl;
        Google.Hpe.Service.Properties.Settings.Default.CrashUploadUrl = _crashUploadUrl;
        Google.Hpe.Service.Properties.Settings.Default.AndroidAuthCodeUrl = _androidAuthCodeUrl;
        _process.Kill();
        _process.WaitForExit();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// The tests that reach the remote servers' stand-in. They run one at a time after the parallel tests, since they run the
/// program's stages, which are process-wide.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class RemoteServersCollection : ICollectionFixture<RemoteServersStandIn>
{
    public const string Name = "Remote servers";
}

/// <summary>The values of the program's scopes once they are active.</summary>
public static class RunningProgram
{
    /// <summary>The value of <paramref name="scoped"/> once it is active.</summary>
    public static async Task<T> ActiveAsync<T>(Google.Hpe.Scoping.Scoped<T> scoped)
    {
        await scoped.WaitForActivationAsync().WaitAsync(TimeSpan.FromSeconds(30));
        return scoped.GetValue();
    }
}
