/*
 * Launches the client executable as a child process and connects it to this service through two
 * one-way anonymous pipes, whose client-side handles are passed on its command line. The
 * constructor checks its injected dependencies and sets a crash dump location variable. Start
 * builds the arguments, wraps the pipes in an IPC dispatcher, starts the process, drops this
 * process's copies of the child's handles, then begins the handshake and brings the window
 * forward. Invalidation of the current dispatcher exits the client unless it is already exiting.
 * Dispose releases the dispatcher before the base disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Google.Hpe.Service.Internal;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Util.Processes;
using Google.Play.Games.Utils.AutoFactory;
using IProcessWrapper = Google.Hpe.Utils.IProcessWrapper;

namespace Google.Hpe.Service.Client
{
    public sealed partial class ClientProcessWrapper : WindowedProcessWrapper, IClientProcessWrapper
    {
        private static readonly string _executablePath =
            Settings.Default.ClientExecutable;

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly string _clientHomeUrl;
        private readonly SystemTheme _systemTheme;
        private readonly IBssCrashReporter _crashReporter;
        private readonly IInternalUtil _internalUtil;
        private readonly IIpcDispatcherService<Datagram> _ipcDispatcherService;
        private readonly ILogDirectory _logDirectory;
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly ISystemSettingsModule _systemSettingsModule;

        [AutoFactory(
            ReturnType = typeof(IClientProcessWrapper),
            FactoryBaseType = typeof(IClientProcessWrapper.IFactory)
        )]
        private ClientProcessWrapper(
            [Injected] IBattlestarEnvironment battlestarEnvironment,
            [Injected] IBssCrashReporter crashReporter,
            [Injected] IInternalUtil internalUtil,
            [Injected] IIpcDispatcherService<Datagram> ipcDispatcherService,
            [Injected] IJobObject jobObject,
            [Injected] ILogDirectory logDirectory,
            [Injected] IRuntimeSettingsModule runtimeSettingsModule,
            [Injected] ISystemSettingsModule systemSettingsModule,
            [Injected] IUser32NativeMethods user32NativeMethods,
            string clientHomeUrl,
            SystemTheme systemTheme
        )
            : base(jobObject, user32NativeMethods)
        {
            _battlestarEnvironment =
                Require.NotNull(battlestarEnvironment);
            _clientHomeUrl = clientHomeUrl;
            _systemTheme = systemTheme;
            _crashReporter = Require.NotNull(crashReporter);
            _internalUtil = Require.NotNull(internalUtil);
            _ipcDispatcherService = Require.NotNull(ipcDispatcherService);
            _logDirectory = Require.NotNull(logDirectory);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _systemSettingsModule = Require.NotNull(systemSettingsModule);

            // The dump directory comes from a settings template in which the {localAppDataDir}
            // placeholder is replaced with the environment's local app data directory.
            SetEnvironmentVariable(
                "BREAKPAD_DUMP_LOCATION",
                Settings
                    .Default
                    .ClientCrashReportingDir
                    .Replace("{localAppDataDir}", _battlestarEnvironment.LocalAppDataDir),
                true
            );
        }

        public override void Start()
        {
            // The service writes on this pipe and reads on the next one; both are inheritable so
            // that the child can use the handles named in its arguments.
            AnonymousPipeServerStream serverToClientStream = new AnonymousPipeServerStream(
                PipeDirection.Out,
                HandleInheritability.Inheritable
            );

            AnonymousPipeServerStream clientToServerStream = new AnonymousPipeServerStream(
                PipeDirection.In,
                HandleInheritability.Inheritable
            );

            Process process = new Process();
            process.StartInfo.FileName = _executablePath;
            process.StartInfo.Arguments = CreateClientProcessArgs(serverToClientStream, clientToServerStream);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = false;
            // The client runs with its own executable's folder as the working directory.
            process.StartInfo.WorkingDirectory = System.IO.Directory.GetParent(_executablePath).FullName;

            IIpcDispatcher<Datagram> ipcDispatcher =
                _ipcDispatcherService
                    .GetIpcDispatcher(
                        readOnlyPipeStream: clientToServerStream,
                        writeOnlyPipeStream: serverToClientStream
                    );
            // The identity check ignores a dispatcher that a later Start has already replaced, so
            // its invalidation cannot kill the newer client; the IsExiting check avoids a second
            // Exit during shutdown.
            ipcDispatcher.Invalidated += (sender, args) =>
            {
                if (IpcDispatcher == ipcDispatcher && !IsExiting)
                {
                    _log.Warn(
                        $"IPC for client {_executablePath} is invalidated; "
                        + "killing client process."
                    );
                    Exit();
                }
            };
            // Assigned before the process starts, so the handler's comparison already matches this
            // dispatcher.
            IpcDispatcher = ipcDispatcher;

            _log.Info($"Starting client: {_executablePath} {process.StartInfo.Arguments}");
            Start(process);

            // Since the process is started we can close the handles inside the current process
            // so that EOF can be read correctly when client process exits.
            serverToClientStream.DisposeLocalCopyOfClientHandle();
            clientToServerStream.DisposeLocalCopyOfClientHandle();

            // Now that the client is definitely launched, start the Client-Service handshake.
            ipcDispatcher.StartHandshake();

            SetForegroundWindow(process.MainWindowHandle);
        }

        /// <summary>
        /// Explicit interface member that forwards to the base class StartOrResume.
        /// </summary>
        bool IClientProcessWrapper.StartOrResume()
        {
            return base.StartOrResume();
        }

        protected override void Dispose(bool disposing)
        {
            // The null-conditional covers disposal of a wrapper whose Start never ran, because
            // IpcDispatcher is only assigned there.
            IpcDispatcher?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stays null until Start, and each Start replaces it with a new dispatcher.
        /// </summary>
        public IIpcDispatcher<Datagram> IpcDispatcher { get; private set; }

        /// <summary>
        /// Fills the placeholders in ClientArgumentsFormat and appends optional flags. For example,
        /// Language "en" and Region "US" give {language} = "en-US"; a Light theme makes {themeFlag}
        /// empty, and any other theme makes it "/force-dark-mode".
        /// </summary>
        private string CreateClientProcessArgs(
            AnonymousPipeServerStream serverToClientStream,
            AnonymousPipeServerStream clientToServerStream)
        {
            string args = Settings.Default.ClientArgumentsFormat;

            var language = _systemSettingsModule.Language + "-" + _systemSettingsModule.Region;

            // Back up the log file if it has grown large, so that it does not keep growing
            // over several days of execution.
            var clientLogFile = _logDirectory.GetLogFilePath(Settings.Default.ClientLogFileName);
            // A failed backup is only logged, so the client still launches with the existing log
            // file.
            try
            {
                LogUtil.BackUpLogFileIfLarge(clientLogFile);
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to backup {clientLogFile} [{e.Message}]");
            }

            var themeFlag = "/force-dark-mode";
            if (_systemTheme is SystemTheme.Light)
            {
                themeFlag = "";
            }

            args = args
                .Replace("{language}", language)
                .Replace("{clientLogFile}", clientLogFile)
                .Replace("{clientConfigDir}", _battlestarEnvironment.LocalAppDataDir)
                .Replace("{s2cHandle}", serverToClientStream.GetClientHandleAsString())
                .Replace("{c2sHandle}", clientToServerStream.GetClientHandleAsString())
                .Replace("{themeFlag}", themeFlag);

            // The verbose flag goes at the end of the argument string, after the filled template.
            if (_runtimeSettingsModule.ClientLoggingVerbose)
            {
                args += " /v=1";
            }

            // This will launch the game directly instead of the HPE home screen.
            var clientHomeUrl = _clientHomeUrl;
            // The startup URL is put in front of the template arguments; a null or empty URL
            // leaves them unchanged.
            if (!string.IsNullOrEmpty(clientHomeUrl))
            {
                args =  $"--startup_url={clientHomeUrl} " + args;
            }

            IReadOnlyDictionary<string, string> globalAnnotations =
                _crashReporter.GlobalAnnotations;

            // Each crash annotation is added only when its key exists and its value is non-empty.
            // For example, bss_session "abc" appends " --crashpad_bss_session=abc".
            if (
                globalAnnotations.TryGetValue("bss_session", out string bssSession)
                && !string.IsNullOrEmpty(bssSession)
            )
            {
                args += " --crashpad_bss_session=" + bssSession;
            }

            if (
                globalAnnotations.TryGetValue("channel", out string releaseChannel)
                && !string.IsNullOrEmpty(releaseChannel)
            )
            {
                args += " --crashpad_channel=" + releaseChannel;
            }

            return args;
        }
    }
}
