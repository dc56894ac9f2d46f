using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Hpe.Service.Launch;

/// <inheritdoc cref="IExitService" />
public sealed class ExitService : IExitService
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly Application _application;
    private readonly Dispatcher _dispatcher;
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly IUninstallModeRunner _uninstallModeRunner;

    private readonly object _sync = new();
    private readonly List<Func<Task>> _exitTasks = new();
    private readonly TaskCompletionSource _exitWorkCompleted =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private int _exitAppCalled;
    private ExitOptions _exitOptions;
    private int _exitCode;

    /// <summary>Constructor.</summary>
    /// <param name="application">The application whose loop this service runs and ends.</param>
    /// <param name="dispatcher">The dispatcher of the application's thread.</param>
    /// <param name="battlestarEnvironment">Where the bootstrapper is, for exits that start it.</param>
    /// <param name="uninstallModeRunner">Runs the uninstall stages of an exit for uninstall.</param>
    public ExitService(
        Application application,
        Dispatcher dispatcher,
        IBattlestarEnvironment battlestarEnvironment,
        IUninstallModeRunner uninstallModeRunner)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _battlestarEnvironment = battlestarEnvironment ??
                                 throw new ArgumentNullException(nameof(battlestarEnvironment));
        _uninstallModeRunner = uninstallModeRunner ?? throw new ArgumentNullException(nameof(uninstallModeRunner));
    }

    /// <inheritdoc />
    public bool ExitAppCalled => Volatile.Read(ref _exitAppCalled) != 0;

    /// <inheritdoc />
    public ExitOptions ExitOptions
    {
        get
        {
            lock (_sync)
            {
                return _exitOptions;
            }
        }
    }

    /// <inheritdoc />
    public void AddExitTask(Func<Task> exitTask)
    {
        ArgumentNullException.ThrowIfNull(exitTask);
        lock (_sync)
        {
            _exitTasks.Add(exitTask);
        }
    }

    /// <inheritdoc />
    public bool ExitApp(IExitService.ExitType exitType, ServiceExitReason reason)
    {
        return TryBeginExit(exitType, reason, Timeout.InfiniteTimeSpan);
    }

    /// <inheritdoc />
    public async Task ExitAppForShutdownAsync(TimeSpan timeout, Action onExitFinished)
    {
        ArgumentNullException.ThrowIfNull(onExitFinished);

        TryBeginExit(IExitService.ExitType.GracefulWithoutErrorCode, ServiceExitReason.SessionEnding, timeout);
        await _exitWorkCompleted.Task;

        // Run directly when already on the application's thread: a queued call would come after
        // the application's shutdown and never run.
        if (_dispatcher.CheckAccess())
        {
            onExitFinished();
        }
        else
        {
            await _dispatcher.InvokeAsync(onExitFinished);
        }
    }

    /// <inheritdoc />
    public async Task ExitAppForUninstallAsync(UninstallStages newUninstallStage)
    {
        _log.Info($"Exiting for uninstall: {newUninstallStage}.");
        await _uninstallModeRunner.OnExitAsync(newUninstallStage);
        ExitApp(IExitService.ExitType.GracefulWithoutErrorCode, ServiceExitReason.Uninstall);
        await _exitWorkCompleted.Task;
    }

    /// <inheritdoc />
    public void RunApplicationUntilExit()
    {
        // Only an exit request ends the loop; closing the last window (a splash screen, say) does not.
        _application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Environment.ExitCode = _application.Run();
    }

    /// <summary>
    /// The exit code for an exit of the given type: 0 for exits that are not errors, otherwise the
    /// reason, so that the launcher can tell why.
    /// </summary>
    internal static int GetExitCode(IExitService.ExitType exitType, ServiceExitReason reason) =>
        exitType is IExitService.ExitType.NormalExit or IExitService.ExitType.GracefulWithoutErrorCode
            ? 0
            : (int)reason;

    /// <summary>
    /// Marks the exit as requested and starts the exit work, unless an exit was already requested
    /// or the exit type cannot proceed.
    /// </summary>
    private bool TryBeginExit(IExitService.ExitType exitType, ServiceExitReason reason, TimeSpan exitTasksTimeout)
    {
        Action? exitAction;
        try
        {
            exitAction = CreateExitAction(exitType);
        }
        catch (InvalidOperationException e)
        {
            _log.Error($"Cannot exit with {exitType} for {reason}: {e.Message}");
            return false;
        }

        if (Interlocked.Exchange(ref _exitAppCalled, 1) != 0)
        {
            _log.Info($"Exit with {exitType} for {reason} ignored; already exiting.");
            return false;
        }

        _log.Info($"Exiting with {exitType} for {reason}.");
        lock (_sync)
        {
            _exitOptions = new ExitOptions(exitAction);
            _exitCode = GetExitCode(exitType, reason);
            // Also set here for exits that happen while the application's loop is not running.
            Environment.ExitCode = _exitCode;
        }

        _ = RunExitAsync(exitTasksTimeout);
        return true;
    }

    private async Task RunExitAsync(TimeSpan exitTasksTimeout)
    {
        try
        {
            var exitTasks = RunExitTasksAsync();
            if (exitTasksTimeout != Timeout.InfiniteTimeSpan &&
                await Task.WhenAny(exitTasks, Task.Delay(exitTasksTimeout)) != exitTasks)
            {
                _log.Warn($"Exit tasks did not finish within {exitTasksTimeout}; shutting down anyway.");
            }
            else
            {
                await exitTasks;
            }
        }
        finally
        {
            _exitWorkCompleted.TrySetResult();
            int exitCode;
            lock (_sync)
            {
                exitCode = _exitCode;
            }

            // Queued, so it runs inside the application's loop; without a running loop it never
            // runs, and nothing needs it to.
            _dispatcher.InvokeAsync(() => _application.Shutdown(exitCode));
        }
    }

    private async Task RunExitTasksAsync()
    {
        List<Func<Task>> exitTasks;
        lock (_sync)
        {
            exitTasks = Enumerable.Reverse(_exitTasks).ToList();
        }

        foreach (var exitTask in exitTasks)
        {
            try
            {
                await exitTask();
            }
            catch (Exception e)
            {
                _log.Error($"Exit task failed: {e:full}");
            }
        }
    }

    /// <summary>
    /// The action to run after teardown for the exit type; throws
    /// <see cref="InvalidOperationException"/> when the exit type needs a bootstrapper that is not
    /// installed.
    /// </summary>
    private Action? CreateExitAction(IExitService.ExitType exitType)
    {
        switch (exitType)
        {
            case IExitService.ExitType.Update:
            case IExitService.ExitType.RestartAndUpdate:
                var bootstrapperPath = GetInstalledBootstrapperPath() ??
                                       throw new InvalidOperationException("no installed bootstrapper");
                return () => StartProcess(bootstrapperPath, "");

            case IExitService.ExitType.Forced:
                var relaunchPath = GetInstalledBootstrapperPath() ?? Environment.ProcessPath;
                return relaunchPath == null
                    ? null
                    : () => StartProcess(relaunchPath, $"{LaunchArgs.QuietFlag} {LaunchArgs.AutoUpdateRestartFlag}");

            case IExitService.ExitType.Restart:
            case IExitService.ExitType.Reboot:
            case IExitService.ExitType.RestartHypervisorNeeded:
                return () => StartProcess(
                    Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 0");

            default:
                return null;
        }
    }

    private string? GetInstalledBootstrapperPath()
    {
        var path = _battlestarEnvironment.BootstrapperExePath;
        return _battlestarEnvironment.IsInstalledInSxsuMode && File.Exists(path) ? path : null;
    }

    private static void StartProcess(string path, string arguments)
    {
        _log.Info($"Starting '{path}' {arguments}");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch (Exception e)
        {
            _log.Error($"Failed to start '{path}': {e:full}");
        }
    }
}
