using System.Runtime.CompilerServices;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.SelfAuditing;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Service;

public class BssServiceProviderTests
{
    /// <summary>
    /// The container as the program builds it, less its WPF module: the host-facing services and those of the WPF
    /// module are stand-ins, then <paramref name="replace"/> registers the test's own; the start's objects that
    /// need no WPF are handed in.
    /// </summary>
    internal static BssServiceProvider Create(Action<IServiceCollection>? replace = null, params string[] args) =>
        new(new[] { typeof(IWpfServiceProvider) },
            services =>
            {
                HostStandIn.Replace(services);
                services.AddSingleton(CallRecorder.Of<IExitService>());
                services.AddSingleton(CallRecorder.Of<IStageManager>());
                services.AddSingleton(CallRecorder.Of<IDialogService>());
                services.AddSingleton(CallRecorder.Of<Google.Hpe.Service.UI.INotificationService>());
                services.AddSingleton(CallRecorder.Of<Google.Play.Games.Service.UI.ILibraryDialogService>());
                services.AddSingleton(CallRecorder.Of<Google.Hpe.Service.KiwiEmulator.FileTransfer.IFilePickerOperations>());
                services.AddSingleton<Google.Hpe.Service.AppSession.IAppSessionManagerManager>(new AppSessionManagerManagerStandIn());
                services.AddSingleton(CallRecorder.Of<Google.Hpe.Service.Feedback.IFeedbackModule>());
                services.AddSingleton(CallRecorder.Of<Google.Hpe.Service.TrayIcon.ITrayIconModule>());
                services.AddSingleton(CallRecorder.Of<Google.Hpe.Service.Theme.API.IThemeModule>());
                services.AddSingleton(CallRecorder.Of<Google.Hpe.Service.IAboutBoxShower>());
                services.AddSingleton(CallRecorder.Of<Google.Hpe.Service.AppLauncher.IAccountChooser>());
                replace?.Invoke(services);
            },
            new LaunchArgs(args), new BssStartTime(DateTimeOffset.Now),
            // The startup environment reads the Windows registry as it is made; its stand-in is left unread.
            RuntimeHelpers.GetUninitializedObject(typeof(BattlestarStartupEnvironment)));

    [Fact]
    public async Task ResolvesEveryServiceItRegisters()
    {
        await using var provider = Create();

        foreach (var serviceType in provider.Services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition)
                     .Distinct())
        {
            // Every registration of the type, not only the last: the eager services of a stage are many.
            var all = (IEnumerable<object>)typeof(BssServiceProvider).GetMethod(nameof(BssServiceProvider.GetService))!
                .MakeGenericMethod(typeof(IEnumerable<>).MakeGenericType(serviceType)).Invoke(provider, null)!;
            Assert.Equal(provider.Services.Count(d => d.ServiceType == serviceType), all.Count(i => i != null));
        }
    }

    [Fact]
    public async Task HoldsTheEditionsOwnPartsStartedByTheirStages()
    {
        await using var provider = Create();
        var visible = provider.GetService<IEnumerable<IEagerService<Google.Hpe.Scoping.BssStages.Visible>>>().ToList();
        var feedback = (FeedbackViewModelProperties.Factory)provider.GetService<IFeedbackViewModelPropertiesFactory>();

        if (BuildTimeConstants.IsDevEmulator)
        {
            Assert.IsType<DeveloperSelfAuditModule>(provider.GetService<IDeveloperSelfAuditModule>());
            Assert.IsType<DevAppMonitorModule>(provider.GetService<IDevAppMonitorModule>());
            Assert.Contains(visible, s => s is SelfStartingEagerService<Google.Hpe.Scoping.BssStages.Visible, IDeveloperSelfAuditModule>);
            Assert.Contains(visible, s => s is SelfStartingEagerService<Google.Hpe.Scoping.BssStages.Visible, IDevAppMonitorModule>);
            Assert.Equal(FeedbackSource.Gpgs, feedback.FeedbackSource);
        }
        else
        {
            Assert.IsType<NoOpSelfAuditModule>(provider.GetService<IDeveloperSelfAuditModule>());
            Assert.False(provider.IsService(typeof(IDevAppMonitorModule)));
            Assert.Equal(FeedbackSource.StaticPage, feedback.FeedbackSource);
        }
    }
}
