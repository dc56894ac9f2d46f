/*
 * Builds the feedback window for the service and opens it on request, on a bug-filing prompt, or
 * after a crash upload when configured. The module constructor checks some dependencies and
 * assembles a factory delegate. Given a flags controller and a hypervisor controller, that
 * delegate gathers log file finders and collectors and wraps them in a FeedbackViewModel. A nested
 * FeedbackScope holds the delegate. On activation it obtains the two controllers, hooks the prompt
 * and crash events, and creates the view model and window on the dispatcher thread. Launch
 * requests from callers or from those events are recorded as an instant event and then shown on
 * the dispatcher once the scope is active; invalidation unhooks the events and disposes the view
 * model and window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Service.Feedback.LogFilesCollectors;
using Google.Hpe.Service.MiniBugReport;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.UI;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Logging;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Feedback.LogFilesFinders;
using Google.Play.Games.Gateway;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Utils;
using Google.Hpe.Service.Properties;
using System.IO;
using System.Windows.Threading;

namespace Google.Hpe.Service.Feedback
{
    /// <summary>
    /// Module whose only state is the adopted FeedbackScope; both LaunchFeedback overloads forward
    /// to that scope.
    /// </summary>
    public class FeedbackModule : Module<BssStages.Runnable>, IFeedbackModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// The scope, not this module, holds the window, the view model and the event
        /// subscriptions.
        /// </summary>
        private readonly IAdopted<FeedbackScope> _feedbackScope;

        /// <summary>
        /// The four optional arguments at the end may be null; each one changes which collectors
        /// are built or whether feedback opens after a crash.
        /// </summary>
        public FeedbackModule(
            IAccountsModule accountModule,
            IGatewayClientModule gatewayClientModule,
            IPhenotypeModule phenotypeModule,
            IHypervisorModule hypervisorModule,
            ISystemCompatibilityModule systemCompatibilityModule,
            IEmulatorModule emulatorModule,
            IIoOperations ioOperations,
            IBugFilingService bugFilingService,
            IJobObject jobObject,
            Dispatcher dispatcher,
            IRecorderModule recorderModule,
            ILogDirectory logDirectory,
            IHardwareInfoModule hardwareInfoModule,
            IBattlestarEnvironment battlestarEnvironment,
            IBssConfigurationProvider configurationProvider,
            IResolvable<ICombinedTracingModule> combinedTracingModuleResolvable,
            IFeedbackViewModelPropertiesFactory viewModelPropertiesFactory,
            ICrashReportConfigProvider crashReportConfigProvider,
            FeedbackUploader feedbackUploader,
            MultiAccountInfoCollector multiAccountInfoCollector = null,
            IMiniBugReportModule miniBugReportModule = null,
            IAppLibraryModule appLibraryModule = null,
            ICrashUploaderModule crashUploaderModule = null
        )
        {
            Require.NotNull(phenotypeModule, nameof(phenotypeModule));
            Require.NotNull(hypervisorModule, nameof(hypervisorModule));
            Require.NotNull(systemCompatibilityModule, nameof(systemCompatibilityModule));
            Require.NotNull(emulatorModule, nameof(emulatorModule));
            Require.NotNull(dispatcher, nameof(dispatcher));
            Require.NotNull(recorderModule, nameof(recorderModule));

            Host(Require.NotNull(feedbackUploader));

            // True only when configuration asks for it and a crash uploader was supplied, so
            // FeedbackScope subscribes to CrashUploading only on a non-null module.
            var showFeedbackWindow =
                configurationProvider.ShowFeedbackWindowAfterCrash && crashUploaderModule != null;

            // The constructor only builds this delegate; FeedbackScope calls it during activation.
            // It captures the constructor's arguments and reads the flags through the controller
            // passed in, so the flag values used are those current when the window is created.
            CreateFeedbackViewModel createFeedbackViewModel = (flagsController, hypervisorController) =>
            {
                IFeedbackViewModelProperties feedbackViewModelProperties =
                    viewModelPropertiesFactory.Create(flagsController);

                // One redactor instance is shared by the log, DxDiag, VulkanInfo and fallback
                // collectors below.
                var piiRedactor = new PiiRedactor();

                // Each finder covers one group of log files: service, client, hypervisor and
                // emulator logs under the log directory, backed-up logs, the serial log, and
                // several directory-based finders rooted at the app-data directory, the product
                // name or the log directory.
                var logFilesFinders = new List<ILogFilesFinder>
                {
                    new ServiceLogFilesFinder(logDirectory.DirectoryInfo.FullName,
                                                                battlestarEnvironment.LocalAppDataDir,
                                                                Settings.Default.CrashReportLogFileName,
                                                                Settings.Default.ClientLogFileName,
                                                                EmulatorSettings.Default.HypervisorLogFileName,
                                                                EmulatorSettings.Default.EmulatorStdoutLogFileName,
                                                                EmulatorSettings.Default.EmulatorStderrLogFileName,
                                                                Settings.Default.LogFileName,
                                                                Settings.Default.LogFileName
                    ),
                    new EmulatorLogFilesFinder(
                        logDirectory.DirectoryInfo.FullName,
                        EmulatorSettings.Default.EmulatorLogsDirectoryName),

                    new BackedUpLogFilesFinder(),
                    new AndroidSerialLogFilesFinder(
                        logDirectory.DirectoryInfo.FullName,
                        EmulatorSettings.Default.EmulatorSerialLogFileName),
                    DirectoryBasedLogFilesFinder.GetBrandedInstallerLogFilesFinder(battlestarEnvironment.LocalAppDataDir),
                    DirectoryBasedLogFilesFinder.GetInstallLogFilesFinder(battlestarEnvironment.ProductName),
                    DirectoryBasedLogFilesFinder.GetUninstallLogFilesFinder(battlestarEnvironment.ProductName),
                    DirectoryBasedLogFilesFinder.GetOmahaDebugLogFilesFinder(),
                    DirectoryBasedLogFilesFinder.GetOmahaLogFilesFinder(),
                    DirectoryBasedLogFilesFinder.GetOverlayLogFileFinder(logDirectory.DirectoryInfo.FullName),
                    DirectoryBasedLogFilesFinder.GetPlayPackageManagerLogFileFinder(logDirectory.DirectoryInfo.FullName),
                    DirectoryBasedLogFilesFinder.GetPpmElevatedCrashLogFileFinder(battlestarEnvironment.LocalAppDataDir)
                };

                // Finders for the Gds service, installer and uninstaller logs are appended
                // unconditionally.
                logFilesFinders.AddRange(new ILogFilesFinder[]
                {
                    DirectoryBasedLogFilesFinder.GetGdsServiceLogFilesFinder(),
                    DirectoryBasedLogFilesFinder.GetGdsInstallerLogFilesFinder(),
                    DirectoryBasedLogFilesFinder.GetGdsUninstallerLogFilesFinder()
                });
                // The Gds overlay logs are located next to the app-data directory, so their finder
                // is added only when a parent directory resolves.
                var gdsUserDataLogsDirectoryName = GetGdsUserDataLogsDirectory(battlestarEnvironment.LocalAppDataDir);
                if (gdsUserDataLogsDirectoryName != null)
                {
                    logFilesFinders.Add(
                        DirectoryBasedLogFilesFinder.GetGdsOverlayLogFilesFinder(gdsUserDataLogsDirectoryName)
                    );
                }


                // Two entries depend on optional modules. With an app library, installed apps are
                // collected; otherwise only the last launched package is. Without a mini bug
                // report module, the collector receives a function that completes with an empty
                // string.
                var collectors = new List<ILogFilesCollector>
                {
                    new CrashReportUrlLogCollector(crashReportConfigProvider),
                    new HardwareInfoCollector(hardwareInfoModule),
                    new SessionInfoCollector(flagsController, hypervisorController, systemCompatibilityModule,
                                                emulatorModule, battlestarEnvironment),
                    appLibraryModule != null
                        ? (ILogFilesCollector)new InstalledAppsPackageCollector(appLibraryModule.ObservableAppLibraryModuleState)
                        : new LastLaunchedPackageCollector(),
                    new MiniBugReportCollector(miniBugReportModule != null
                                                   ? miniBugReportModule.LaunchCollectionAsync
                                                   : _ => Task.FromResult(string.Empty)),

                    new LogFilesCollector(feedbackViewModelProperties, logFilesFinders, piiRedactor,
                                          recorderModule.GlobalRecorderLogger),
                    new DxDiagFileCollector(battlestarEnvironment.LocalAppDataDir, jobObject, piiRedactor),
                    new VulkanInfoFileCollector(jobObject, piiRedactor, battlestarEnvironment),

                    new FallbackIfFileMissingCollector(logDirectory.DirectoryInfo.FullName,
                                                       Settings.Default.LogFileName, piiRedactor)
                };

                // Added only when supplied, since the parameter defaults to null.
                if (multiAccountInfoCollector != null)
                {
                    collectors.Add(multiAccountInfoCollector);
                }

                // These two collectors are gated by flags read when the view model is created; a
                // later flag change does not add or remove them for this window.
                if (flagsController.Flags.FeedbackFeature.EnableThirdPartySoftwareInventory)
                {
                    collectors.Add(new ThirdPartySoftwareInventoryCollector(jobObject));
                }

                if (flagsController.Flags.FeedbackFeature.EnableTraceCollection)
                {
                    collectors.Add(new TraceCollector(combinedTracingModuleResolvable, emulatorModule));
                }

                return new FeedbackViewModel(
                    feedbackUploader, dispatcher, collectors, ioOperations, feedbackViewModelProperties,
                    recorderModule.GlobalRecorderLogger);
            };

            // The delegate built above runs only from this scope's activation, never from the
            // module constructor.
            _feedbackScope = Adopt(
                new FeedbackScope(bugFilingService, crashUploaderModule, showFeedbackWindow,
                                recorderModule.GlobalRecorderLogger, createFeedbackViewModel, dispatcher,
                                phenotypeModule, hypervisorModule)
            );
        }

        public void LaunchFeedback() => LaunchFeedback(new LaunchFeedbackRequest());

        public void LaunchFeedback(LaunchFeedbackRequest request)
        {
            _feedbackScope.Scope.LaunchFeedback(request);
        }

        /// <summary>
        /// Goes one level up from the given directory and appends the fixed subpath; for example
        /// D:\Data\App gives D:\Data\Play Games Services\Logs.
        /// </summary>
        private static string GetGdsUserDataLogsDirectory(
            string battlestarUserDataDirectory)
        {
            var gdsUserDataDirectory =
                Directory.GetParent(battlestarUserDataDirectory)
                    ?.FullName;
            // GetParent yields null for a root such as C:\, and the caller then skips the overlay
            // finder.
            if (string.IsNullOrEmpty(gdsUserDataDirectory))
            {
                return null;
            }

            return Path.Combine(gdsUserDataDirectory, "Play Games Services", "Logs");
        }

        /// <summary>
        /// Signature of the factory that FeedbackScope calls once its controllers are available.
        /// </summary>
        private delegate FeedbackViewModel CreateFeedbackViewModel(
            IPhenotypeFlagsController flagsController,
            IHypervisorController hypervisorController);

        /// <summary>
        /// Owns the feedback window for one activation. It subscribes to the launch events, builds
        /// the view model and window through the delegate, and tears all of it down on
        /// invalidation.
        /// </summary>
        private class FeedbackScope : Scope
        {
            private readonly IBugFilingService _bugFilingService;
            private readonly ICrashUploaderModule _crashUploaderModule;
            private readonly bool _showFeedbackAfterCrash;
            private readonly IRecorderLogger _recorderLogger;
            private readonly CreateFeedbackViewModel _createFeedbackViewModel;
            private readonly Dispatcher _dispatcher;
            private readonly IPhenotypeModule _phenotypeModule;
            private readonly IHypervisorModule _hypervisorModule;
            /// <summary>
            /// Set by CreateWindow on the dispatcher thread and null until activation reaches that
            /// point; OnInvalidatedAsync uses null-conditional calls so it still works when they
            /// were never set.
            /// </summary>
            private FeedbackViewModel _viewModel;
            private FeedbackWindow _window;

            internal FeedbackScope(
                IBugFilingService bugFilingService,
                ICrashUploaderModule crashUploaderModule,
                bool showFeedbackAfterCrash,
                IRecorderLogger recorderLogger,
                CreateFeedbackViewModel createFeedbackViewModel,
                Dispatcher dispatcher,
                IPhenotypeModule phenotypeModule,
                IHypervisorModule hypervisorModule)
            {
                _bugFilingService = Require.NotNull(bugFilingService);
                _crashUploaderModule = crashUploaderModule;
                _showFeedbackAfterCrash = showFeedbackAfterCrash;
                _recorderLogger = Require.NotNull(recorderLogger);
                _createFeedbackViewModel = Require.NotNull(createFeedbackViewModel);
                _dispatcher = Require.NotNull(dispatcher);
                _phenotypeModule = Require.NotNull(phenotypeModule, nameof(phenotypeModule));
                _hypervisorModule = Require.NotNull(hypervisorModule, nameof(hypervisorModule));
            }

            protected override async Task OnActivatingAsync()
            {
                // The controllers come back from AddGuardiansAsync and are passed straight to the
                // factory delegate, not read again from the modules.
                var (f, h) =
                    await AddGuardiansAsync(_phenotypeModule.FlagsController, _hypervisorModule.Controller);
                // Events are hooked before the window exists; their handlers go through
                // LaunchFeedback, which waits on WhenActive before touching the window.
                _bugFilingService.FeedbackPromptNeeded += LaunchFeedbackOnPrompt;
                if (_showFeedbackAfterCrash)
                {
                    _crashUploaderModule.CrashUploading += LaunchFeedbackOnCrash;
                }


                // WPF windows must be created on the dispatcher thread. Passing InvalidationToken
                // lets a still-pending creation be cancelled if the scope is invalidated first.
                await _dispatcher.InvokeAsync(
                    () => { CreateWindow(f, h); },
                    DispatcherPriority.Normal,
                    InvalidationToken);
            }

            /// <summary>
            /// Runs on the dispatcher thread and fills _viewModel and _window, which later launch
            /// callbacks read.
            /// </summary>
            private void CreateWindow(IPhenotypeFlagsController f, IHypervisorController h)
            {
                _viewModel =
                    _createFeedbackViewModel.Invoke(f, h);
                _window = new FeedbackWindow(_viewModel, true);
                // The returned task is not awaited, so activation can finish while initialization
                // is still running.
                _viewModel.InitializeAsync();
            }

            /// <summary>
            /// Undoes activation. The events are unhooked under the same _showFeedbackAfterCrash
            /// condition used to hook them, so no further launches are queued. Then the view model
            /// is disposed and the window is closed on the dispatcher thread.
            /// </summary>
            protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
            {
                _bugFilingService.FeedbackPromptNeeded -= LaunchFeedbackOnPrompt;
                if (_showFeedbackAfterCrash)
                {
                    _crashUploaderModule.CrashUploading -= LaunchFeedbackOnCrash;
                }

                _viewModel?.Dispose();
                await _dispatcher.InvokeAsync(() => { _window?.FullyClose(); });
            }

            /// <summary>
            /// A bug-filing prompt opens feedback with no package and an Undefined entry point.
            /// </summary>
            private void LaunchFeedbackOnPrompt(object sender, EventArgs args)
            {
                LaunchFeedback(new LaunchFeedbackRequest
                {
                    FeedbackEntryPoint =
                        Google.Hpe.Shared.V1.FeedbackEntryPoint.Undefined
                });
            }

            /// <summary>
            /// Null args or an empty package name only log a warning and show nothing; otherwise
            /// the package is copied into the request's LastLaunchedDevPackage.
            /// </summary>
            private void LaunchFeedbackOnCrash(object sender, CrashUploadingArgs args)
            {
                if (string.IsNullOrEmpty(args?.Package))
                {
                    _log.Warn($"Launch Feedback Prompt not invoked.");
                    return;
                }

                _log.Warn($"Launching feedback following crash in package: {args.Package}");
                LaunchFeedback(new LaunchFeedbackRequest
                {
                    LastLaunchedDevPackage = args.Package,
                    FeedbackEntryPoint =
                        Google.Hpe.Shared.V1.FeedbackEntryPoint.Undefined
                });
            }

            /// <summary>
            /// Shared by the public launch path and both event handlers.
            /// </summary>
            internal void LaunchFeedback(LaunchFeedbackRequest request)
            {
                // The launch event is recorded right away, before any wait for the scope to become
                // active.
                _recorderLogger.LogInstantEvent((BattlestarEventCode)BssEventCode.LeFeedbackLaunch,
                                                null);
                // BeginInvoke queues the work without waiting for it, so the window is shown later
                // on the dispatcher thread, where _viewModel and _window were created.
                WhenActive().BlockingCall(() => _dispatcher.BeginInvoke(new Action(() =>
                {
                    // Only these four request fields are copied into the data object handed to the
                    // view model, replacing whatever an earlier launch set.
                    _viewModel.SetRequest(new LaunchFeedbackRequestData
                    {
                        LastLaunchedDevPackage = request.LastLaunchedDevPackage,
                        PostGameSurveyPackageName = request.PostGameSurveyPackageName,
                        PostGameSurveySessionId = request.PostGameSurveySessionId,
                        FeedbackEntryPoint = request.FeedbackEntryPoint
                    });

                    _log.Info($"Showing feedback window");
                    // Show has no effect on a window that is already visible; Activate then brings
                    // it to the foreground.
                    _window.Show();
                    _window.Activate();
                })));
            }
        }
    }
}
