using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Service;

public class LaunchTests
{
    private sealed class RecordingHandler : CommandHandler
    {
        private readonly List<(string, HandledLaunchArgsParts)> _calls;
        private readonly HandledLaunchArgsParts _handles;

        public RecordingHandler(CommandPrecedence precedence, HandledLaunchArgsParts handles,
            List<(string, HandledLaunchArgsParts)> calls)
            : base(precedence)
        {
            _handles = handles;
            _calls = calls;
        }

        public override HandledLaunchArgsParts HandleCommand(
            LaunchArgs launchArgs, HandledLaunchArgsParts handledParts, IStageManager stageManager)
        {
            _calls.Add(($"{Precedence} {launchArgs.CommandLine}", handledParts));
            return _handles;
        }
    }

    [Fact]
    public async Task AppSendsExitToTheExitServiceAndOtherArgumentsToTheCommandDispatcher()
    {
        var calls = new List<(string, HandledLaunchArgsParts)>();
        await using var provider = BssServiceProviderTests.Create(
            services => services.AddSingleton<CommandHandler>(
                new RecordingHandler(CommandPrecedence.Normal, HandledLaunchArgsParts.None, calls)),
            LaunchArgs.ExitFlag);
        var exitService = CallRecorder.Of(provider.GetService<IExitService>());
        var app = provider.GetService<App>();

        app.OnStartup();
        var exit = Assert.Single(exitService.Calls, c => c.Method != "get_ExitAppCalled");
        Assert.Equal(nameof(IExitService.ExitAppForUninstallAsync), exit.Method);
        Assert.Equal(new object?[] { UninstallStages.UninstallPackages }, exit.Args);
        Assert.Empty(calls);

        app.OnNewInstance(new LaunchArgs(new[] { LaunchArgs.BackgroundFlag }));
        Assert.Single(exitService.Calls, c => c.Method != "get_ExitAppCalled");
        Assert.Equal($"Normal {LaunchArgs.BackgroundFlag}", Assert.Single(calls).Item1);
    }

    [Fact]
    public async Task CommandDispatcherRunsItsHandlersInPrecedenceOrderWithThePartsHandledBefore()
    {
        var calls = new List<(string, HandledLaunchArgsParts)>();
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.AddSingleton<CommandHandler>(
                new RecordingHandler(CommandPrecedence.Fallback, HandledLaunchArgsParts.None, calls));
            services.AddSingleton<CommandHandler>(
                new RecordingHandler(CommandPrecedence.Normal, HandledLaunchArgsParts.ProtocolUrl, calls));
            services.AddSingleton<CommandHandler>(
                new RecordingHandler(CommandPrecedence.LifecycleChanging, HandledLaunchArgsParts.Miscellaneous, calls));
        });

        provider.GetService<ICommandDispatcher>()
            .DispatchCommand(new LaunchArgs(new[] { "x" }), provider.GetService<IStageManager>());

        Assert.Equal(new[]
        {
            ("LifecycleChanging x", HandledLaunchArgsParts.None),
            ("Normal x", HandledLaunchArgsParts.Miscellaneous),
            ("Fallback x", HandledLaunchArgsParts.Miscellaneous | HandledLaunchArgsParts.ProtocolUrl),
        }, calls);
    }
}
