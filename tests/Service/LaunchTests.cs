using System.Reflection;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Service;

[Collection(ProgramStages.Name)]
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

    /// <summary>
    /// The start's app, its launch arguments dispatched by the program's stage manager in the program's stages:
    /// <c>--exit</c> ends the program for uninstall through the exit service and runs no command; once it is exiting,
    /// a later instance's arguments are not dispatched. (The exit service runs the WPF application: a stand-in records
    /// its calls.)
    /// </summary>
    [Fact]
    public async Task AnExitArgumentEndsTheProgramForUninstall_AndALaterInstancesArgumentsAreNotDispatched()
    {
        var calls = new List<(string, HandledLaunchArgsParts)>();
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.AddSingleton<CommandHandler>(
                new RecordingHandler(CommandPrecedence.Normal, HandledLaunchArgsParts.None, calls));
            services.AddSingleton(ExitServiceStandIn.Of());
            services.AddSingleton<IStageManager, StageManager>();
        }, LaunchArgs.ExitFlag);
        var exitService = CallRecorder.Of(provider.GetService<IExitService>());
        await ProgramStages.ActivateAllAsync();
        provider.GetService<IStageManager>().EnsureRunnable(waitForDispatch: true);
        var app = provider.GetService<App>();

        app.OnStartup();
        app.OnNewInstance(new LaunchArgs(new[] { LaunchArgs.BackgroundFlag }));

        var exit = Assert.Single(exitService.Calls, c => c.Method.StartsWith("Exit"));
        Assert.Equal(nameof(IExitService.ExitAppForUninstallAsync), exit.Method);
        Assert.Equal(new object?[] { UninstallStages.UninstallPackages }, exit.Args);
        Assert.Empty(calls);
        Assert.Equal(BssProgramStage.Shutdown,
            provider.GetService<IStageManager>().CurrentStageToEventDescriptor());
    }

    /// <summary>The exit service's stand-in: it records its calls, and the program is exiting once one asked it to.</summary>
    private class ExitServiceStandIn : CallRecorder
    {
        public static IExitService Of() => Create<IExitService, ExitServiceStandIn>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod!.Name != "get_" + nameof(IExitService.ExitAppCalled))
            {
                return base.Invoke(targetMethod, args);
            }
            lock (Calls)
            {
                return Calls.Any(c => c.Method.StartsWith("ExitApp"));
            }
        }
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
