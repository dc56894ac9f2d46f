using System.Reflection;
using System.Xml.Linq;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Client;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.ToastNotifications;
using Google.Play.Games.Observables;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;
using Xunit;

namespace Google.Hpe.Service.Tests.ToastNotifications;

[Collection(ProgramStages.Name)]
public class ToastActivationTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The program started in the background (<c>/bg</c>, as the notifier task starts it) shows the first toast the
    /// servers' stand-in serves, its image cached from the servers; a click on it while the program runs opens its link
    /// in the client, which the program starts for it; a later fetch shows the next one, not the one already shown.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheBackgroundStartShowsTheServedToast_AndAClickWhileTheProgramRunsOpensItsLinkInTheClient()
    {
        await using var provider = AccountRequestTests.SignedInProgram(services => services
            .AddSingleton(BackgroundStageManager.Of())
            .AddSingleton<IWindowsNotificationSettingReader>(new ToastNotificationServiceTests.Setting()));
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        await ProgramStages.ActivateAllAsync();
        // As on a start after the run that signed in: the account's instance is the foreground one, its account signed in.
        await provider.GetService<IInstancesModule>().ObservableState.WaitUntil(s => s.ForegroundInstanceId != null)
            .WaitAsync(Timeout);
        var account = await RunningProgram.ActiveAsync(provider.GetService<IAccountsModule>().GetAccountScope("user@example.com"));
        await RunningProgram.ActiveAsync(account.GetAuthenticatedScope());

        provider.GetService<ICommandDispatcher>()
            .DispatchCommand(new LaunchArgs(new[] { LaunchArgs.BackgroundFlag }), provider.GetService<IStageManager>());

        var shown = await ServerToastsAsync(ToastNotificationManagerCompat.History.GetHistory, t => t.Group, 1);
        var toast = XDocument.Parse(shown[0].Content).Root!;
        Assert.Contains(toast.Descendants("text"), text => text.Value == "Stand-in Game is out");
        var image = toast.Descendants("image").Single(i => (string?)i.Attribute("placement") == "appLogoOverride");
        using var http = new HttpClient();
        Assert.Equal(await http.GetByteArrayAsync(provider.GetService<RemoteServersStandIn>().HttpBaseUrl + "/files/avatar.png"),
            await File.ReadAllBytesAsync(new Uri((string)image.Attribute("src")!).LocalPath));

        var client = AccountRequestTests.ClientStandIn(provider);
        ToastNotificationManagerCompat.Click(shown[0]);
        Assert.Contains("deeplink/details?id", await client.LogOnceAsync("deeplink/details?id"));

        var state = await RunningProgram.ActiveAsync(provider.GetService<IToastNotificationStateModule>().Controller);
        Assert.True(await state.ObservableState.WaitUntil(s => s.ShownNotifications.ContainsKey("stand-in-announcement"), Timeout));
        await provider.GetService<IServerNotificationModule>().ForceGetNotificationsAsync();
        var next = (await ServerToastsAsync(ToastNotificationManagerCompat.History.GetHistory, t => t.Group, 2))[1];
        Assert.Contains(XDocument.Parse(next.Content).Descendants("text"), text => text.Value == "Your library");
    }

    /// <summary>
    /// A click on a server toast when the program isn't running: Windows starts the program for it, and the program
    /// opens the toast's link in the client, which it starts for it.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheClickThatStartsTheProgram_OpensItsLinkInTheClient()
    {
        // A server toast's arguments.
        var commandLine = new[] { "-ToastActivated", "type=Server;defaultAction=Protocol;defaultDeepLinkUrl=googleplaygames://deeplink/home" };
        ToastNotificationManagerCompat.CommandLineArgs = () => commandLine.Prepend("service.exe").ToArray();
        try
        {
            await using var provider = AccountRequestTests.SignedInProgram();
            await SavedAccounts.SaveAsync(provider, "user@example.com");
            await ProgramStages.ActivateAllAsync();
            var client = AccountRequestTests.ClientStandIn(provider);

            provider.GetService<ICommandDispatcher>()
                .DispatchCommand(new LaunchArgs(commandLine), provider.GetService<IStageManager>());

            Assert.Contains("deeplink/home", await client.LogOnceAsync("deeplink/home"));
        }
        finally
        {
            ToastNotificationManagerCompat.CommandLineArgs = Environment.GetCommandLineArgs;
        }
    }

    /// <summary>The server toasts the program has shown, once there are <paramref name="count"/>.</summary>
    private static async Task<List<T>> ServerToastsAsync<T>(Func<IEnumerable<T>> history, Func<T, string> group, int count)
    {
        List<T> Shown() => history().Where(t => group(t) == nameof(ToastNotificationType.Server)).ToList();
        for (var i = 0; i < 300 && Shown().Count < count; i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(count, Shown().Count);
        return Shown();
    }

    /// <summary>
    /// The stage manager of a program started with <c>/bg</c>: in the background (the program's stages are
    /// process-wide, and the tests have them all active).
    /// </summary>
    private class BackgroundStageManager : CallRecorder
    {
        public static IStageManager Of() => Create<IStageManager, BackgroundStageManager>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.Name == nameof(IStageManager.IsBackground) ? true : base.Invoke(targetMethod, args);
    }
}
