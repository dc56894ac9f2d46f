#pragma warning disable CA1031 // We don't know what kind of exceptions might be thrown.

using Google.Hpe.Service.Properties;
using Google.Hpe.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Logger = Google.Play.Games.Logging.Logger;

namespace Google.Hpe.Service.Adb
{
    /// <summary>
    /// <para>
    /// Responsible for controlling a ADB server process for the lifetime of this object.
    /// </para>
    /// <para>
    /// This class works by spawning a child process via SimpleProcessWrapper. See ProcessWrapper for class ownership
    /// semantics when passing around instances of this class.
    /// </para>
    /// </summary>
    public class AdbController : IAdbController
    {
        /// <summary>
        /// Shared by the controller and the nested trace gatherer.
        /// </summary>
        private static readonly Play.Games.Logging.Logger _log =
            Play.Games.Logging.Logger.ForEnclosingType();

        /// <summary>
        /// Timeout callers can use for package installs.
        /// </summary>
        public static readonly TimeSpan AdbInstallTimeOut = TimeSpan.FromMinutes(2);

        private readonly IJobObject _jobObjectRef;

        private readonly IBattlestarEnvironment _battlestarEnvironment;

        /// <summary>
        /// Volatile so the unlocked first check in the double-checked lock sees writes made under
        /// the lock; Disconnect clears it without the lock.
        /// </summary>
        private volatile SimpleProcessWrapper _adbProxyProcess;

        private volatile SimpleProcessWrapper _adbProcess;

        /// <summary>
        /// Guards launching both the proxy and the connect process so each starts at most once
        /// until Disconnect clears it.
        /// </summary>
        private readonly object _mutex;

        public AdbController(IJobObject jobObjectRef, IBattlestarEnvironment battlestarEnvironment)
        {
            _jobObjectRef = Require.NotNull(jobObjectRef);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _mutex = new object();
        }

        /// <summary>
        /// Callable on every command path; only the first caller pays for the lock.
        /// </summary>
        private void TryStartAdbProxy()
        {
            if (_adbProxyProcess == null)
            {
                // Double-checked lock
                using var lck = Lock.On(_mutex);
                if (_adbProxyProcess == null)
                {
                    LaunchAdbProxyLocked();
                }
            }
        }

        /// <summary>
        /// Must run with _mutex held, since it assigns _adbProxyProcess without further checks.
        /// </summary>
        private void LaunchAdbProxyLocked()
        {
            _log.Info(FormattableStringFactory.Create(
                "Launching adbproxy, listening on {0}....", AdbSettings.Default.AdbProxyPort));
            string exePath = AdbSettings.Default.AdbProxyExecutable;
            
            string? port = AdbSettings.Default.AdbPort.ToString();
            // With remote access on, the proxy listens on all interfaces instead of only the
            // default address.
            if (AdbSettings.Default.AdbRemote)
            {
                port = "0.0.0.0:" + port;
            }

            string adbProxyArgs = $"listen {port} {AdbSettings.Default.AdbProxyPort}";

            var startInfo = new ProcessStartInfo(exePath, adbProxyArgs)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            // Assigned before Start so concurrent callers already see a non-null process and skip
            // launching a second proxy.
            _adbProxyProcess = new SimpleProcessWrapper(_jobObjectRef, startInfo);

            // Start the process.
            _adbProxyProcess.Start();
        }

        /// <summary> 
        /// Connect the ADB server and client on ports AdbSettings.Default.AdbProxyPort and
        /// AdbSettings.Default.AdbPort respectively. It's safe to call Connect() many times
        /// e.g. once per session.
        /// </summary>
        public void Connect()
        {
            if (_adbProcess == null)
            {
                // Double-checked lock
                using var lck = Lock.On(_mutex);
                if (_adbProcess == null)
                {
                    LaunchAdbConnectLocked();
                }
            }
        }

        /// <summary>
        /// Runs under _mutex; TryStartAdbProxy takes the same lock again, so Lock.On must allow
        /// re-entry on the same thread.
        /// </summary>
        private void LaunchAdbConnectLocked()
        {
            // The proxy has to be up before adb connects to localhost on the proxy's port.
            TryStartAdbProxy();

            _log.Info(FormattableStringFactory.Create(
                "Connecting ADB on port {0}....", AdbSettings.Default.AdbPort));

            string exePath = Path.GetFullPath(AdbSettings.Default.AdbExecutable);
            string adbArgs = $"connect localhost:{AdbSettings.Default.AdbPort}";

            var startInfo = new ProcessStartInfo(exePath, adbArgs)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                // This should replicate our whole ADB file setup including lib and platform_tools
                // so that any other DLLs needed by ADB are resolved correctly by the OS.
                WorkingDirectory = _battlestarEnvironment.LocalAppDataDir,
            };

            _adbProcess = new SimpleProcessWrapper(_jobObjectRef, startInfo);
            
            // Start the process.
            _adbProcess.Start();
        }

        /// <summary>
        /// Throws if the timeout or the caller's token cancels the wait; the process itself is not
        /// stopped here.
        /// </summary>
        public async Task<AdbResponse> RunAdbCommandAsync(
            string commandArgs, CancellationToken cancellationToken, TimeSpan timeout)
        {
            TryStartAdbProxy();

            var startInfo = new ProcessStartInfo
            {
                FileName = AdbSettings.Default.AdbExecutable,
                Arguments = commandArgs,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            var processWrapper = 
                new FullOutputCapturingProcessWrapper(_jobObjectRef, startInfo);

            // Exit code comes from the Exited event; TrySetResult tolerates the event firing more
            // than once.
            var exitCodeTaskSource = new TaskCompletionSource<int>();
            
            // Subscribed before Start so a process that exits immediately still delivers its exit
            // code.
            processWrapper.Exited += (_, eArgs) =>
            {
                _log.Info(FormattableStringFactory.Create("adb process exited for command: \"{0}\"", commandArgs));
                exitCodeTaskSource.TrySetResult(eArgs.ExitCode);
            };
            
            processWrapper.Start();

            using var cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Cancel the signal awaiting the process exiting after the specified timeout elapses.
            // If the passed-in cancellation token is already cancelled, this has no effect
            // (and never will change anything). Allow cancellation from either of these
            // token/signal sources to cancel the whole async waiting.
            cancellationTokenSource.CancelAfter(timeout);
                    
            // Output is read only after exit, so the command's full stdout and stderr come back
            // together.
            await processWrapper.WaitForExitAsync(cancellationTokenSource.Token);
            var stdout = await processWrapper.ReadAllStandardOutputAfterExitAsync();
            var stderr = await processWrapper.ReadAllStandardErrorAfterExitAsync();

            // Convert the ADB exit code to the ADB exit code enum value. All non-zero values
            // are "I am not OK" which is what we want for all non-zero values.
            var exitCode =
                (AdbExitCode)(
                    await exitCodeTaskSource.WaitAsOwnerAsync(cancellationTokenSource.Token) == 0 ?
                        AdbExitCode.ExitSuccess :
                        AdbExitCode.ExitFailure);

            return new()
            {
                StdOut = stdout,
                StdErr = stderr,
                ExitCode = exitCode,
            };
        }

        /// <inheritdoc/>
        public void GatherPerformanceTrace(Action? onExited = null)
        {
            TryStartAdbProxy();

            var performanceTraceGatherer =
                new PerformanceTraceGatherer(
                    _jobObjectRef, _battlestarEnvironment, onExited);
            performanceTraceGatherer.GatherPerformanceTrace();
        }
        
        // Perfetto is the performance profiling software we use to get performance
        // traces in HPE.
        // Our first process that actually gathers the performance trace is the 
        // perfettoProcessWrapper, This process writes the performance
        // trace inside the guest, and will exit. Once the perfettoProcess
        // exits, the puller (Or pullProcess) will pull the performance trace from the
        // guest to our local machine to eventually be analyzed. 
        // The onExited parameter is a pattern that allows AdbController to fire off this
        // event after the pullProcess has exited.
        private class PerformanceTraceGatherer
        {
            private readonly IJobObject _jobObjectRef;
            private readonly IBattlestarEnvironment _battlestarEnvironment;
            private readonly Action? _onExited;

            public PerformanceTraceGatherer(
                IJobObject jobObjectRef, IBattlestarEnvironment battlestarEnvironment, Action? onExited)
            {
                _jobObjectRef = jobObjectRef;
                _battlestarEnvironment = battlestarEnvironment;
                _onExited = onExited;
            }

            public void GatherPerformanceTrace()
            {
                _log.Info(FormattableStringFactory.Create("Gathering Performance Trace..."));
                var perfettoAdbArguments = new ArgumentStringBuilder();
                perfettoAdbArguments.Append("shell");
                perfettoAdbArguments.Append("perfetto");
                perfettoAdbArguments.Append("-t");
                perfettoAdbArguments.Append(AdbSettings.Default.PerfettoTime.ToString());
                perfettoAdbArguments.Append("-o");
                perfettoAdbArguments.Append("/data/misc/perfetto-traces/guest.trace");
                perfettoAdbArguments.Append(AdbSettings.Default.PerfettoParameters);

                var perfettoStartInfo = new ProcessStartInfo(
                    Path.GetFullPath(AdbSettings.Default.AdbExecutable),
                    perfettoAdbArguments.ToString())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // Nothing holds this wrapper; it is reached only through its Exited handler.
                ProcessWrapper perfettoProcess =
                    new SimpleProcessWrapper(_jobObjectRef, perfettoStartInfo);
                perfettoProcess.Exited += PerfettoProcess_Exited;

                // Start the process.
                perfettoProcess.Start();
            }

            /// <summary>
            /// Runs whatever perfetto's exit code was, so a failed capture still attempts the pull.
            /// </summary>
            private void PerfettoProcess_Exited(object sender, EventArgs e)
            {
                _log.Info(FormattableStringFactory.Create("Pulling Performance Trace..."));
                var localAppDataDir = _battlestarEnvironment.LocalAppDataDir;
                // Pulled trace lands in the local app data directory as guest.trace, overwriting
                // any earlier one.
                var path = Path.Combine(localAppDataDir, "guest.trace");

                string exePath = Path.GetFullPath(AdbSettings.Default.AdbExecutable);
                var pullArguments = new ArgumentStringBuilder();
                pullArguments.Append("pull");
                pullArguments.Append("/data/misc/perfetto-traces/guest.trace");
                pullArguments.Append(path);

                var pullStartInfo = new ProcessStartInfo(exePath, pullArguments.ToString())
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };
                var pullProcess = new FullOutputCapturingProcessWrapper(_jobObjectRef, pullStartInfo);

                // Async void handler: the catch keeps a failure reading stderr from escaping onto
                // the event thread.
                pullProcess.Exited += async (_, exitInfoArgs) =>
                {
                    try
                    {
                        _log.Info(FormattableStringFactory.Create("Pulling Performance Trace Exited"));
                        if (exitInfoArgs.ExitCode == 0)
                        {
                            return;
                        }

                        var readAllStandardError = await pullProcess.ReadAllStandardErrorAfterExitAsync();
                        _log.Error(FormattableStringFactory.Create(
                            "Error pulling performance trace: {0}", readAllStandardError));
                    }
                    catch (Exception ex)
                    {
                        _log.Error(FormattableStringFactory.Create(
                            "Error reading stderr of pulling performance trace: {0}", ex));
                    }
                };

                // Registered after the logging handler and runs on both success and failure of the
                // pull.
                if (_onExited != null)
                {
                    pullProcess.Exited += (_, _) => _onExited();
                }

                pullProcess.Start();
            }
        }

        /// <summary>
        /// <para>
        /// Disconnect ADB connection, shut down ADB client and server processes.
        /// All pending socket connections are abandoned. It's safe to call Disconnect() even when
        /// there is no ADB server and/or client running.
        /// </para>
        /// <para>
        /// This is not necessary for teardown, since this object does its own teardown when disposed.
        /// </para>
        /// </summary>
        public void Disconnect()
        {
            // Each field is swapped to null first, so concurrent Disconnect calls stop a process
            // only once and Connect can relaunch afterwards.
            Interlocked.Exchange(ref _adbProxyProcess, null)?.Exit();

            SimpleProcessWrapper? adbProcess = Interlocked.Exchange(ref _adbProcess, null);
            if (adbProcess != null)
            {
                // Stopping the connect process leaves the adb server running, so kill-server is
                // sent to it separately.
                adbProcess.Exit();

                // Waits at most one second for kill-server so shutdown is not blocked by a stuck
                // adb.
                const int killWaitForExitMillis = 1000;
                var startInfo = new ProcessStartInfo(AdbSettings.Default.AdbExecutable, "kill-server")
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                };

                var killAdbProcess = new SimpleProcessWrapper(_jobObjectRef, startInfo);

                // Failure to kill the server is only logged; Disconnect never throws from this
                // step.
                try
                {
                    _log.Info(FormattableStringFactory.Create("killing ADB server process"));

                    killAdbProcess.Start();

                    if (!killAdbProcess.WaitForExit(killWaitForExitMillis))
                    {
                        _log.Warn(FormattableStringFactory.Create("killing ADB server still running but no longer waiting"));
                    }
                    else
                    {
                        _log.Info(FormattableStringFactory.Create("finished killing ADB server process"));
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn(FormattableStringFactory.Create("unable to kill ADB server process: {0}", ex));
                }
            }
        }

        public void Dispose()
        {
            // Disconnect already nulls both fields, so the Dispose calls below only act if a
            // process was launched in between.
            Disconnect();
            Interlocked.Exchange(ref _adbProcess, null)?.Dispose();
            Interlocked.Exchange(ref _adbProxyProcess, null)?.Dispose();
        }
    }
}
