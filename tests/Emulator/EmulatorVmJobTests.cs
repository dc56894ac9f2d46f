using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Clipboard;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// The emulator's jobs, from the emulator module as the container creates it, through the launch of the VM process
/// and the pipes it connects to, to the emulator VM stand-in and back.
/// </summary>
[Collection(ProgramStages.Name)]
public class EmulatorVmJobTests
{
    private static readonly TimeSpan _timeout = EmulatorVmStandIn.Timeout;

    [Fact]
    public async Task StartLaunchesTheVmWhichBootsAndConnectsHealthy()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = await StartedAsync(provider);

        var state = emulator.Module.ObservableEmulatorState.GetCurrentState();
        Assert.Equal((Connected, Connected), (state.Guest, state.Host));
        // The VM's own state and the guest's user reached the service.
        Assert.NotEqual(0, state.KiwiVmState.WindowState.Hwnd);
        Assert.All(state.AndroidUserStates[0].Apps.InstalledApps, app => Assert.True(app.IsSystemApp));
    }

    /// <summary>
    /// The guest's ACPI daemon is ready (its boot log says so), so the stop does not wait out the 10 s it gives the
    /// daemon to come up.
    /// </summary>
    [Fact]
    public async Task StopShutsTheGuestDownAndTheVmExitsOnItsOwn()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = await StartedAsync(provider);
        await WaitUntilAsync(emulator, s => s.GuestAcpi == Connected);
        var exited = new TaskCompletionSource<EmulatorExitArgs>();
        emulator.Kiwi.EmulatorExited += (_, args) => exited.TrySetResult(args);

        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.True(await emulator.Controller.StopEmulatorAsync(StoppingReason.ProcessExit).WaitAsync(_timeout));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8), watch.Elapsed.ToString());

        var exit = await exited.Task.WaitAsync(_timeout);
        Assert.Equal((0L, EmulatorExitMethod.Userquit), (exit.ExitCode, exit.ExitMethod));
        await WaitUntilAsync(emulator, s => s.IsNotRunning());
    }

    [Fact]
    public async Task AnInstalledGameLaunchesAndAGameNotInstalledDoesNot()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = await StartedAsync(provider);
        // As an Android user's scope asks: on the ready emulator; the guest's user state tells the outcome.
        var ready = emulator.Controller.GetEmulatorReadyScope();
        await ready.WaitForActivationAsync().WaitAsync(_timeout);
        var requests = (IEmulatorAndroidUserRequestsController)ready.GetValue();
        var user = new AndroidUserId { Id = 0 };

        Assert.True(await requests.InstallAsync(
            new InstallGameRequest { PackageName = "com.example.game", UserId = user }, CancellationToken.None));
        var installed = await WaitUntilAsync(emulator, s =>
            s.AndroidUserStates[0].Apps.InstalledApps.Any(a => a.PackageName == "com.example.game"));
        Assert.Equal(AndroidInstallSession.Types.Finished.Types.Result.Success,
            installed.AndroidUserStates[0].AndroidInstallSessions.InstallSessions.Single().Finished.Result);

        Assert.True(await requests.LaunchAsync(
            new LaunchGamePcsRequest { PackageName = "com.example.other", UserId = user }, CancellationToken.None));
        Assert.True(await requests.LaunchAsync(
            new LaunchGamePcsRequest { PackageName = "com.example.game", UserId = user }, CancellationToken.None));
        var launched = await WaitUntilAsync(emulator, s => s.AndroidUserStates[0].Tasks.RunningTasks.Count > 0);
        var task = Assert.Single(launched.AndroidUserStates[0].Tasks.RunningTasks);
        Assert.Equal(("com.example.game", true), (task.PackageName, task.IsForeground));

        Assert.True(await requests.UninstallAsync(new UninstallGameRequest { PackageName = "com.example.game", UserId = user }));
        await WaitUntilAsync(emulator, s => s.AndroidUserStates[0].Apps.InstalledApps.All(a => a.PackageName != "com.example.game"));
    }

    /// <summary>
    /// The lifecycle stage the runtime module hands the emulator controller reaches the VM: the user is active
    /// (Dormant), so the emulator starts in the background, its window hidden.
    /// </summary>
    [Fact]
    public async Task TheUserActiveStageStartsTheVmInTheBackground()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var module = provider.GetService<IEmulatorModule>();
        await module.Controller.WaitForActivationAsync().WaitAsync(_timeout);

        await module.Controller.GetValue().SetLifecycleStageAsync(RuntimeModuleState.Types.LifecycleStage.Dormant)
            .WaitAsync(_timeout);

        var running = await module.ObservableEmulatorState.WaitUntil(s =>
                s.Running?.HealthStatus == HealthStatus.Healthy && s.KiwiVmState?.WindowState != null,
            CancellationToken.None).WaitAsync(_timeout);
        Assert.False(running.KiwiVmState.WindowState.IsVisible());
    }

    /// <summary>
    /// A stop snapshots the VM, which exits by itself once saved; the next start
    /// restores that snapshot: the game that ran runs again, with no launch of its own.
    /// </summary>
    [Fact]
    public async Task AStopSnapshotsTheVm_AndTheNextStartRestoresIt()
    {
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            // The hypervisor the start's compatibility check (WMI, on Windows only) finds: the Windows Hypervisor
            // Platform, whose VMs can be snapshotted.
            services.RemoveAll<IHypervisorModule>();
            services.AddSingleton<IHypervisorModule, WindowsHypervisorPlatform>();
        });
        var emulator = await StartedAsync(provider);
        var ready = emulator.Controller.GetEmulatorReadyScope();
        await ready.WaitForActivationAsync().WaitAsync(_timeout);
        var requests = (IEmulatorAndroidUserRequestsController)ready.GetValue();
        var user = new AndroidUserId { Id = 0 };
        Assert.True(await requests.InstallAsync(
            new InstallGameRequest { PackageName = "com.example.game", UserId = user }, CancellationToken.None));
        await WaitUntilAsync(emulator, s => s.AndroidUserStates[0].Apps.InstalledApps.Any(a => a.PackageName == "com.example.game"));
        Assert.True(await requests.LaunchAsync(
            new LaunchGamePcsRequest { PackageName = "com.example.game", UserId = user }, CancellationToken.None));
        await WaitUntilAsync(emulator, s => s.AndroidUserStates[0].Tasks.RunningTasks.Count > 0);
        var exited = new TaskCompletionSource<EmulatorExitArgs>();
        emulator.Kiwi.EmulatorExited += (_, args) => exited.TrySetResult(args);
        var started = new TaskCompletionSource<EmulatorStartedArgs>();
        emulator.Kiwi.EmulatorStarted += (_, args) => started.TrySetResult(args);

        Assert.True(await emulator.Controller.StopEmulatorAsync(StoppingReason.NormalExit).WaitAsync(_timeout));
        var exit = await exited.Task.WaitAsync(_timeout);
        Assert.Equal((0L, EmulatorExitMethod.Snapshot), (exit.ExitCode, exit.ExitMethod));
        await WaitUntilAsync(emulator, s => s.IsNotRunning());

        var restarted = await StartedAsync(provider);
        Assert.True((await started.Task.WaitAsync(_timeout)).FromSnapshot);
        var task = Assert.Single(restarted.Module.ObservableEmulatorState.GetCurrentState().AndroidUserStates[0].Tasks.RunningTasks);
        Assert.Equal("com.example.game", task.PackageName);
    }

    [Fact]
    public async Task TextCopiedOnWindowsReachesTheGuestWhichSharesItBackWhileItsWindowShows()
    {
        var clipboard = new WindowsClipboard();
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            // The clipboard sharing as the WPF module registers it, the Windows clipboard standing in.
            services.AddSingleton<IClipboardOperations>(clipboard);
            services.AddSingleton<IClipboardMonitor>(clipboard);
            services.AddSingleton<ClipboardModule>();
            services.AddTransient<IEagerService<EmulatorCompatible>,
                SelfStartingEagerService<EmulatorCompatible, ClipboardModule>>();
        });
        var emulator = await StartedAsync(provider);

        // What the guest shares back is taken while its window shows.
        Assert.True(await emulator.Kiwi.RequestController.ShowWindowAsync(new ShowWindowRequest()));
        await WaitUntilAsync(emulator, s => s.WindowState?.IsVisible() == true);
        var sharedBack = clipboard.SetByTheService("copied while shown");
        clipboard.Copy("copied while shown");

        await sharedBack.WaitAsync(_timeout);
    }

    [Fact]
    public async Task ARefreshRateSetOnTheReadyEmulatorIsTheRateItRunsAt()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = await StartedAsync(provider);
        Assert.NotEqual(60, emulator.Module.ObservableEmulatorState.GetCurrentState().Running.RefreshRate);

        // As the tray icon's refresh rate menu sets it: on the ready emulator, then the running state confirms it.
        var ready = emulator.Controller.GetEmulatorReadyScope();
        await ready.WaitForActivationAsync().WaitAsync(_timeout);
        Assert.True(await ready.GetValue().SetGuestVsyncAsync(
            new SetGuestVsyncRequest { VsyncPeriodNs = MonitorUtils.ConvertHertzToPeriodNs(60) }));

        await WaitUntilAsync(emulator, s => s.Running?.RefreshRate == 60);
    }

    [Fact]
    public async Task TheVmsSoundCardsPlayThroughItsOwnAudioSessions()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = await StartedAsync(provider);
        var vm = ((IKiwiEmulator)emulator.Kiwi.Controller.GetValue()).KiwiVmCommUnit.ObservableKiwiVmCommState;

        // The sessions the audio control sets the Windows volume of: the emulator process's own.
        var audio = await vm.WaitUntil(s => s.KiwiVmAudioStates != null, CancellationToken.None).WaitAsync(_timeout);
        Assert.Equal(Enumerable.Range(0, 4), audio.KiwiVmAudioStates.AudioSessionStates.Select(session => session.CardIndex));
        Assert.All(audio.KiwiVmAudioStates.AudioSessionStates, session => Assert.Equal(
            (AudioSessionState.StateOneofCase.Initialized, EmulatorVmStandIn.LaunchedProcessId(provider)),
            (session.StateCase, session.ProcessId)));
        // Muting every card, as the locked screen does, is taken.
        Assert.True(await emulator.Kiwi.RequestController.SetAudioStateRequestAsync(
            new SetAudioStateRequest { PcmCardIndex = -1, IsMute = true }));
    }

    /// <summary>
    /// The hypervisor module, on a machine whose enabled hypervisor is the Windows Hypervisor Platform: the program's
    /// controller, but for the hypervisor, which the compatibility check reads through WMI.
    /// </summary>
    public sealed class WindowsHypervisorPlatform : Module<Runnable>, IHypervisorModule
    {
        public WindowsHypervisorPlatform(ISystemCompatibilityModule systemCompatibilityModule)
        {
            Controller = WhenActive(() => Proxy.Of(new HypervisorController(systemCompatibilityModule)));
        }

        public Scoped<IHypervisorController> Controller { get; }

        public class Proxy : System.Reflection.DispatchProxy
        {
            private IHypervisorController _controller = null!;

            public static IHypervisorController Of(IHypervisorController controller)
            {
                var proxy = Create<IHypervisorController, Proxy>();
                ((Proxy)(object)proxy)._controller = controller;
                return proxy;
            }

            protected override object? Invoke(System.Reflection.MethodInfo? targetMethod, object?[]? args) =>
                targetMethod!.Name == "get_" + nameof(IHypervisorController.EnabledHypervisorType)
                    ? Play.Games.HardwareAssessor.HypervisorType.Wmf
                    : targetMethod.Invoke(_controller, args);
        }
    }

    private static KiwiEmulatorState.Types.ConnectionStatus Connected => KiwiEmulatorState.Types.ConnectionStatus.Connected;

    private sealed record Emulator(IEmulatorModule Module, IEmulatorController Controller, IKiwiEmulatorModule Kiwi);

    /// <summary>
    /// The emulator started as the program starts it: a success once its guest connected, booted (as its serial log
    /// tells), healthy, with its user.
    /// </summary>
    private static async Task<Emulator> StartedAsync(BssServiceProvider provider)
    {
        var module = provider.GetService<IEmulatorModule>();
        await module.Controller.WaitForActivationAsync().WaitAsync(_timeout);
        var controller = module.Controller.GetValue();
        Assert.True(await controller.StartEmulatorAsync(show: false).WaitAsync(_timeout));
        await module.ObservableEmulatorState.WaitUntil(s =>
                s.Running?.SessionInfo.Result == EmulatorSessionInfo.Types.EmulatorLaunchResult.Success &&
                s.Running.SessionInfo.AndroidBootProgress == 100 && s.Running.HealthStatus == HealthStatus.Healthy &&
                s.AndroidUserStates.ContainsKey(0),
            CancellationToken.None).WaitAsync(_timeout);
        return new Emulator(module, controller, provider.GetService<IKiwiEmulatorModule>());
    }

    private static Task<EmulatorState> WaitUntilAsync(Emulator emulator, Func<EmulatorState, bool> condition) =>
        emulator.Module.ObservableEmulatorState.WaitUntil(condition, CancellationToken.None).WaitAsync(_timeout);

    /// <summary>The Windows clipboard: its text, and the changes Windows reports.</summary>
    private sealed class WindowsClipboard : IClipboardOperations, IClipboardMonitor
    {
        private string? _text;

        private readonly List<(string Text, TaskCompletionSource Set)> _awaited = new();

        /// <summary>Completes once the service puts <paramref name="text"/> on the clipboard.</summary>
        public Task SetByTheService(string text)
        {
            var set = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_awaited)
            {
                _awaited.Add((text, set));
            }

            return set.Task;
        }

        public event EventHandler? OnClipboardContentChanged;

        public void Copy(string text)
        {
            _text = text;
            OnClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool TrySetText(string text)
        {
            _text = text;
            lock (_awaited)
            {
                _awaited.Where(a => a.Text == text).ToList().ForEach(a => a.Set.TrySetResult());
            }

            return true;
        }

        public bool TryGetText(out string? text)
        {
            text = _text;
            return text != null;
        }

        public Task InitializeAsync() => Task.CompletedTask;

        public void Dispose()
        {
        }
    }
}
