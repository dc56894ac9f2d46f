using System.IO.Pipes;
using System.Runtime.InteropServices;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Storage;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using Stand = Google.Hpe.Service.Tests.AppSession.AppSessionTests.Stand;

namespace Google.Hpe.Service.Tests.Client;

[Collection(ProgramStages.Name)]
public sealed class AccountRequestTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The sign-out request of the client the program started for the signed-in account removes the account from the
    /// accounts storage, ends its scope with the user's sign-out, and revokes its refresh token at the servers.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheClientsSignOutRequest_RemovesTheAccount_AndRevokesItsRefreshToken()
    {
        await using var provider = SignedInProgram();
        var refreshToken = (await SavedAccounts.SaveAsync(provider, "user@example.com")).Single();
        var accounts = provider.GetService<IAccountsModule>();
        await ProgramStages.ActivateAllAsync();
        var state = await provider.GetService<IInstancesModule>().ObservableState
            .WaitUntil(s => s.ForegroundInstanceId != null).WaitAsync(Timeout);
        var account = accounts.GetAccountScope("user@example.com");

        var client = await ActiveInstanceClientAsync(provider, "user@example.com", state);
        await RequestUntilAnsweredAsync(client, IpcMethods.RemoveAccount, new RemoveAccountRequest());

        await account.WaitForInvalidationAsync().WaitAsync(Timeout);
        Assert.Equal(SignOutReason.User, Assert.IsType<AccountRemovedReason>(account.FindInvalidationReason()).SignOutReason);
        var storage = provider.GetService<AccountsStorage>();
        var servers = provider.GetService<RemoteServersStandIn>();
        for (var i = 0; i < 100 && (storage.LoadInitialState().Accounts.Count > 0 || await SavedAccounts.IsValidAsync(servers, refreshToken)); i++)
        {
            await Task.Delay(100);
        }
        Assert.Empty(storage.LoadInitialState().Accounts);
        Assert.False(await SavedAccounts.IsValidAsync(servers, refreshToken));
    }

    /// <summary>
    /// The request of the client the program started to switch to another account's instance makes that instance and
    /// its account the foreground ones.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheClientsSwitchInstanceRequest_MakesTheOtherAccountsInstanceTheForegroundOne()
    {
        await using var provider = SignedInProgram();
        await SavedAccounts.SaveAsync(provider, "first@example.com", "second@example.com");
        var accounts = provider.GetService<IAccountsModule>();
        var instances = provider.GetService<IInstancesModule>();
        await ProgramStages.ActivateAllAsync();
        var state = await instances.ObservableState.WaitUntil(s => s.Instances.Count == 2 && s.ForegroundInstanceId != null)
            .WaitAsync(Timeout);
        var second = state.Instances.Values.Single(i => i.Associations.Email == "second@example.com").InstanceId;

        var client = await ActiveInstanceClientAsync(provider, "first@example.com", state);
        await RequestUntilAnsweredAsync(client, IpcMethods.SwitchInstance, new SwitchInstanceRequest { InstanceId = second.Id });

        Assert.True(await instances.ObservableState.WaitUntil(s => second.Equals(s.ForegroundInstanceId), Timeout));
        Assert.True(await accounts.AccountsState.WaitUntil(s => s.ForegroundAccountEmail == "second@example.com", Timeout));
    }

    /// <summary>
    /// The container, pointed at a remote servers' stand-in of its own (resolvable as <see cref="RemoteServersStandIn"/>),
    /// with the hosts the signed-in accounts' instances and the client's start ask: the Windows theme, the job object, the
    /// shortcuts' registry. The stand-in ends, and the settings it and the client's start set are put back, when the
    /// container is disposed.
    /// </summary>
    internal static BssServiceProvider SignedInProgram(Action<IServiceCollection>? replace = null)
    {
        // The settings the stand-in and the client's start set, put back when the container is disposed.
        var settings = (Settings.Default.ClientExecutable, Settings.Default.SignInPageUrl, Settings.Default.CrashUploadUrl);
        var servers = new RemoteServersStandIn();
        var provider = BssServiceProviderTests.Create(services =>
        {
            services.AddSingleton(_ => servers);
            services.AddSingleton(_ => new PutBack(() => (Settings.Default.ClientExecutable, Settings.Default.SignInPageUrl,
                Settings.Default.CrashUploadUrl) = settings));
            services.AddSingleton(Stand.Of<Google.Hpe.Service.Theme.API.IThemeModule>(
                ("get_ThemeState", _ => new MutableObservable<SystemTheme>(SystemTheme.Dark))));
            services.RemoveAll<IJobObject>();
            services.AddSingleton<IJobObject>(_ => new EmulatorVmStandIn.ChildProcesses());
            // The shortcuts' state is kept in the Windows registry: here it is kept nowhere.
            services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
            replace?.Invoke(services);
        }, servers.FlagsOverrideArg);
        // Made now, so that the container disposes them.
        provider.GetService<RemoteServersStandIn>();
        provider.GetService<PutBack>();
        return provider;
    }

    /// <summary>
    /// The client (the stand-in built beside the tests), started by the program once the foreground instance (of the
    /// instances the caller saw in <paramref name="state"/>) is the account <paramref name="email"/>'s, connected to the
    /// program, with this test at its console.
    /// </summary>
    internal static async Task<ChildConsole> ActiveInstanceClientAsync(BssServiceProvider provider, string email,
        InstancesModuleState state)
    {
        // The program starts it with the foreground instance, once that is the account's.
        Assert.True(await provider.GetService<IInstancesModule>().ObservableState.WaitUntil(s => s.ForegroundInstanceId != null
            && s.Instances.TryGetValue(s.ForegroundInstanceId, out var i) && i.Associations.Email == email, Timeout));
        var client = ClientStandIn(provider);
        await client.StartAsync(() => provider.GetService<IClientModule>().StartClientAsync());
        return client;
    }

    /// <summary>The client the program starts is the stand-in built beside the tests: its log.</summary>
    internal static ChildConsole ClientStandIn(BssServiceProvider provider)
    {
        Settings.Default.ClientExecutable =
            Path.Combine(AppContext.BaseDirectory, "Client", OperatingSystem.IsWindows() ? "Client.exe" : "Client");
        return new ChildConsole(provider.GetService<ILogDirectory>().GetLogFilePath(Settings.Default.ClientLogFileName));
    }

    /// <summary>
    /// The request, typed on the client's console until the client is answered: the program takes a request just after
    /// its handlers are registered; one that comes sooner is answered as unknown, with no response, and the user asks again
    /// (only after two seconds without an answer, so that a slow answer doesn't make the job run twice).
    /// </summary>
    internal static async Task RequestUntilAnsweredAsync<TRequest>(ChildConsole client,
        IpcMethod<TRequest, EmptyResponse> method, TRequest request) where TRequest : IMessage
    {
        var name = typeof(IpcMethods).GetFields().Single(f => ReferenceEquals(f.GetValue(null), method)).Name;
        int Answers() => client.Log().Split($"<- {name} answered").Length;
        var before = Answers();
        for (var i = 0; i < 30 && Answers() == before; i++)
        {
            if (!client.TryType($"{name} {JsonFormatter.Default.Format(request)}"))
            {
                // The client is gone (a sign-out ends it, maybe before its answer came): it can ask no more.
                return;
            }
            for (var j = 0; j < 20 && Answers() == before; j++)
            {
                await Task.Delay(100);
            }
        }
        Assert.NotEqual(before, Answers());
    }
}

/// <summary>
/// A console program the program starts (the client stand-in, the emulator VM stand-in), with the test as the user at
/// its console: the client sends the requests typed there, and logs what it sends, is answered and is asked.
/// </summary>
internal sealed class ChildConsole
{
    private const int StdInput = -10;

    private readonly string _log;
    private StreamWriter _keyboard = null!;

    public ChildConsole(string log) => _log = log;

    /// <summary>
    /// Runs <paramref name="start"/>, which starts the child, with this process's console input a pipe that the child
    /// inherits (as a console program started from a console does), until its log shows <paramref name="started"/> (the
    /// client: connected to the program).
    /// </summary>
    public async Task StartAsync(Func<Task> start, string started = "Connected to the service.")
    {
        var pipe = new AnonymousPipeServerStream(PipeDirection.Out,
            OperatingSystem.IsWindows() ? HandleInheritability.Inheritable : HandleInheritability.None);
        var input = pipe.ClientSafePipeHandle.DangerousGetHandle();
        var saved = OperatingSystem.IsWindows() ? GetStdHandle(StdInput) : dup(0);
        _ = OperatingSystem.IsWindows() ? SetStdHandle(StdInput, input) : dup2((int)input, 0) >= 0;
        try
        {
            await start();
            Assert.Contains(started, await LogOnceAsync(started));
        }
        finally
        {
            _ = OperatingSystem.IsWindows() ? SetStdHandle(StdInput, saved) : dup2((int)saved, 0) >= 0 && close((int)saved) == 0;
            pipe.DisposeLocalCopyOfClientHandle();
        }
        _keyboard = new StreamWriter(pipe) { AutoFlush = true };
    }

    /// <summary>Types a line; false when the client no longer reads its console.</summary>
    public bool TryType(string line)
    {
        try
        {
            _keyboard.WriteLine(line);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>The child's log once it holds <paramref name="text"/>, or after 30 s.</summary>
    public async Task<string> LogOnceAsync(string text)
    {
        for (var i = 0; i < 300 && !Log().Contains(text); i++)
        {
            await Task.Delay(100);
        }
        return Log();
    }

    /// <summary>The client's log so far.</summary>
    public string Log()
    {
        try
        {
            using var reader = new StreamReader(new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
        catch (IOException)
        {
            return "";
        }
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int stdHandle);

    [DllImport("kernel32.dll")]
    private static extern bool SetStdHandle(int stdHandle, IntPtr handle);

    [DllImport("libc")]
    private static extern int dup(int fd);

    [DllImport("libc")]
    private static extern int dup2(int fd, int fd2);

    [DllImport("libc")]
    private static extern int close(int fd);
}

