using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.WpfUtils;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// Ensures this process is notified as soon as <see cref="Application.SessionEnding"/>.
/// Suppresses pending shutdown accordingly when we're busy shutting down. Note that this does
/// not ensure Windows holds on to this process. Once <see cref="Application.SessionEnding"/> has
/// been raised one second has elapsed, Windows assumes that user force-killed this process if
/// it's not sending any messages, and does so itself after five seconds (on Windows 7), or
/// immediately (on Windows 8 or later).
/// </summary>
public sealed class ShutdownBlocker
{
    /// <summary>
    /// Passed as the shutdown priority to SetProcessShutdownParameters, along with the no-retry
    /// flag below.
    /// </summary>
    private const uint ApplicationFirstShutdown = 0x300;
    private const uint ShutdownNoRetry = 1;

    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly Application _application;
    private readonly IExitService _exitService;
    private readonly IKernel32NativeMethods _kernel32NativeMethods;
    private readonly IUser32NativeMethods _user32NativeMethods;
    private readonly Window _shutdownWindow;

    private nint _shutdownWindowHandle;

    /// <summary>Constructor.</summary>
    /// <param name="battlestarEnvironment"><see cref="IBattlestarEnvironment"/> to use.</param>
    /// <param name="application"><see cref="Application"/> to use.</param>
    /// <param name="exitService"><see cref="IExitService"/> to use.</param>
    /// <param name="kernel32NativeMethods">
    /// <see cref="IKernel32NativeMethods"/> to use.
    /// </param>
    /// <param name="user32NativeMethods">
    /// <see cref="IUser32NativeMethods"/> to use.
    /// </param>
    public ShutdownBlocker(
        IBattlestarEnvironment battlestarEnvironment,
        Application application,
        IExitService exitService,
        IKernel32NativeMethods kernel32NativeMethods,
        IUser32NativeMethods user32NativeMethods)
    {
        _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        _application = Require.NotNull(application);
        _exitService = Require.NotNull(exitService);
        _kernel32NativeMethods = Require.NotNull(kernel32NativeMethods);
        _user32NativeMethods = Require.NotNull(user32NativeMethods);

        // Put this at the front of the shutdown queue, without a retry dialog
        _kernel32NativeMethods.SetProcessShutdownParameters(
            ApplicationFirstShutdown,
            ShutdownNoRetry);

        // A 1x1 borderless, fully transparent window with no taskbar entry. It exists only to give
        // ShutdownBlockReasonCreate a top-level window handle.
        _shutdownWindow = new Window
        {
            Top = 0,
            Left = 0,
            Width = 1,
            Height = 1,
            Opacity = 0,
            ShowInTaskbar = false,
            AllowsTransparency = true,
            WindowStyle = WindowStyle.None,
            Title = _battlestarEnvironment.ApplicationNameWithSuffix,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
    }

    /// <summary>
    /// Prepares to listen to <see cref="Application.SessionEnding"/>. Do not call prematurely,
    /// or handlers may be called before all other launch services are fully initialized.
    /// </summary>
    public void Install()
    {
        // The handle is only read once the window has loaded, and the window is hidden straight
        // after. OnSessionEnding relies on this handle being set.
        _shutdownWindow.Loaded += (_, _) =>
        {
            _shutdownWindowHandle = new WindowInteropHelper(_shutdownWindow).Handle;
            _shutdownWindow.Hide();
        };

        _shutdownWindow.Show();
        // Subscribed after Show so the handler never runs before the window has been shown once.
        _application.SessionEnding += OnSessionEnding;
    }

    private void OnSessionEnding(
        object sender,
        SessionEndingCancelEventArgs args)
    {
        // Shown again so Windows has a window to attach the block reason to during logoff.
        _shutdownWindow.Show();

        // It's crucial to look busy. If Windows thinks we're hung and we don't exit before
        // its final 5 second timeout, it'll kill us no matter what.
        _user32NativeMethods.ShutdownBlockReasonCreate(
            _shutdownWindowHandle,
            _battlestarEnvironment.ExitingText);

        // The same 3 second limit caps both the exit work and the wait on it. This keeps the
        // handler inside the 5 second kill window described above.
        var killTimeout = TimeSpan.FromSeconds(3d);

        // RunFramed keeps the dispatcher pumping while it waits, so the process keeps handling
        // messages and does not look hung. If the exit finishes in time, shutdown is allowed to go
        // ahead.
        if (DispatcherThreadUtils.RunFramed(() => _exitService
                .ExitAppForShutdownAsync(killTimeout, FinishExitForShutdown)
                .WaitAsync(killTimeout)))
        {
            return;
        }

        // If we took too long, cancel the shutdown. Otherwise, Windows would log an event
        // that this process hung, and users whose init is configured to stop processes that
        // take too long would get force-killed.
        _log.Info($"still tearing down service; showing shutdown block reason");
        // Cancelling leaves the block reason in place. FinishExitForShutdown removes it once the
        // exit completes.
        args.Cancel = true;
    }

    /// <summary>
    /// Must be invoked on the thread on which <see cref="ShutdownBlocker"/> was constructed.
    /// </summary>
    private void FinishExitForShutdown()
    {
        // Shutdown work is done; release the block
        _user32NativeMethods.ShutdownBlockReasonDestroy(_shutdownWindowHandle);
    }
}
