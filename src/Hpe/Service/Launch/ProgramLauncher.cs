using System;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.DriverUtils;
using Google.Hpe.Service.DriverUtils.AmdDriverUtils;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Errors;
using Google.Hpe.Service.LogsUtils;
using Google.Hpe.Service.UI;
using Google.Hpe.Service.Util;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.ReleaseInfo;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util;
using HpSettings = Google.Hpe.Service.Properties.Settings;

namespace Google.Hpe.Service.Launch
{
	/// <summary>
	/// Represents how to launch the program. <br/>
	/// To launch the program, call <see cref="LaunchProgramAsync"/>.
	/// </summary>
	public sealed record ProgramLauncher(
		ProgramLauncher.CheckLogDirectoryStage FirstStage,
		ICultureProvider CultureProvider)
	{
		private static readonly Logger _log = Logger.ForEnclosingType();

		public Task LaunchProgramAsync()
		{
			// Stages are resolved one at a time. Each stage resolves the next only when it
			// proceeds, so a stage that aborts never resolves the ones after it.
			return FirstStage.ProceedAsync();
		}

		/// <summary>
		/// Represents the first stage of the program which checks for the existence of the log directory.
		/// </summary>
		/// <param name="LogDirectory">Provides access to the log directory.</param>
		/// <param name="ErrorStageResolvable">Provides access to the stage to execute if the program cannot proceed due to an error.</param>
		/// <param name="ConnectCrashReportingStageResolvable">Provides access to the following stage.</param>
		public sealed record CheckLogDirectoryStage(
			ILogDirectory LogDirectory,
			IResolvable<CheckLogDirectoryStage.AbortForLogDirectoryErrorStage> ErrorStageResolvable,
			IResolvable<ConnectCrashReportingStage> ConnectCrashReportingStageResolvable)
		{
			public Task ProceedAsync()
			{
				// With no usable log directory, no log writer is installed, so the error goes to
				// Console.Error only.
				if (LogDirectory.InitException is { } exception)
				{
					return ErrorStageResolvable.Resolve().AbortForLogDirectoryErrorAsync(exception);
				}

				// Installed before any later stage logs, so their output reaches the log
				// directory.
				LogWriterInstaller.InstallLogWriter(LogDirectory);

				// A compression failure is only warned about. Startup continues.
				if (LogDirectory.Compressed == false && HpSettings.Default.EnableLogCompression)
				{
					_log.Warn($"Error compressing log directory '{LogDirectory.DirectoryInfo.FullName}'.");
				}

				return ConnectCrashReportingStageResolvable.Resolve().ProceedAsync();
			}

			/// <summary>
			/// The stage to execute if the program cannot proceed due to an error with the log directory.
			/// </summary>
			/// <param name="LaunchArgs">The program command line parameters.</param>
			/// <param name="DialogService">Provides access to the dialog service.</param>
			public sealed record AbortForLogDirectoryErrorStage(
				LaunchArgs LaunchArgs,
				IDialogService DialogService)
			{
				public async Task AbortForLogDirectoryErrorAsync(Exception exception)
				{
					await Console.Error.WriteLineAsync($"Error creating log directory: {exception}");
					// The dialog is shown only for interactive launches that are not background,
					// quiet or exit.
					if (LaunchArgs.IsBackground == false &&
					    LaunchArgs.IsQuiet == false &&
					    LaunchArgs.IsExit == false)
					{
						await DialogService.ShowThemedDialogAsync(new DialogModel()
						{
							Header = StringResources.GenericErrorWithErrorCodeTitle,
							Body = StringResources.GenericErrorWithErrorCodeDialogText_v2025.Replace(
								"{ERROR_CODE}",
								ErrorCodes.FailedToCreateLogDirectory.Value),
							PrimaryAction = StringResources.GenericYesButtonText,
						});
					}

					// No exception is thrown. The process exit code alone signals the failure.
					Environment.ExitCode = 1;
				}
			}
		}

		/// <summary>
		/// The stage to execute to connect to crash reporting and then proceed
		/// with the rest of the program.
		/// </summary>
		/// <param name="CrashMonitor">Provides access to the Battlestar crash monitor.</param>
		/// <param name="LaunchModeSelectionStageResolvable">
		/// Provides access to the following stage.
		/// </param>
		public sealed record ConnectCrashReportingStage(
			CrashMonitor CrashMonitor,
			IResolvable<LaunchModeSelectionStage> LaunchModeSelectionStageResolvable)
		{
			/// <summary>
			/// Stays null until the next stage has been resolved. It is volatile because the crash
			/// callback may read it from another thread.
			/// </summary>
			private volatile LaunchModeSelectionStage? _launchModeSelectionStage;

			public Task ProceedAsync()
			{
				// The crash callback is registered before the next stage is resolved, so a crash
				// during resolution is also reported.
				CrashMonitor.SetUp(TryLogServiceExitCodeAndDisposeRecorder);
				_launchModeSelectionStage = LaunchModeSelectionStageResolvable.Resolve();

				return _launchModeSelectionStage.ProceedAsync();
			}

			private void TryLogServiceExitCodeAndDisposeRecorder(IScopeInvalidationReason reason, int exitCode)
			{
				// A crash before the next stage is resolved finds the field null, so nothing is
				// logged and the recorder is left alone.
				_launchModeSelectionStage?.TryLogServiceExitCodeAndDisposeRecorder(reason, exitCode);
			}
		}

		/// <summary>
		/// The stage to execute to determine which launch mode we are in
		/// and to proceed with the rest of the program.
		/// </summary>
		/// <param name="CrashReporter">Provides access to the crash reporter.</param>
		/// <param name="RecorderModule">Provides access to the recorder module.</param>
		/// <param name="VulkanLayerInfo">Provides access to the vulkan layer info.</param>
		/// <param name="VulkanDriverInfoProvider">Provides access to the vulkan driver info.</param>
		/// <param name="BattlestarEnvironment">Provides access to the environment.</param>
		/// <param name="SingleInstanceRunner">Provides access to the single instance mode runner.</param>
		/// <param name="LaunchArgs">Provides access to the command line arguments.</param>
		/// <param name="BssStartTime">Provides access to the time BSS started.</param>
		/// <param name="PrimaryInstanceStageResolvable">
		/// Provides access to the following stage if this is the primary BSS instance.
		/// </param>
		/// <param name="PrimaryInstanceUninstallStageResolvable">
		/// Provides access to the following stage if this is the primary BSS instance being uninstalled.
		/// </param>
		/// <param name="SubsequentInstanceStageResolvable">
		/// Provides access to the following stage if this is a subsequent BSS instance.
		/// </param>
		/// <param name="SubsequentInstanceUninstallStageResolvable">
		/// Provides access to the following stage if this is a subsequent BSS instance being uninstalled.
		/// </param>
		public sealed record LaunchModeSelectionStage(
			IBssCrashReporter CrashReporter,
			IRecorderModule RecorderModule,
			IVulkanLayerInfo VulkanLayerInfo,
			IVulkanDriverInfoProvider VulkanDriverInfoProvider,
			IBattlestarEnvironment BattlestarEnvironment,
			SingleInstanceRunner SingleInstanceRunner,
			LaunchArgs LaunchArgs,
			BssStartTime BssStartTime,
			IResolvable<PrimaryInstanceStage> PrimaryInstanceStageResolvable,
			IResolvable<PrimaryInstanceUninstallStage> PrimaryInstanceUninstallStageResolvable,
			IResolvable<SubsequentInstanceStage> SubsequentInstanceStageResolvable,
			IResolvable<SubsequentInstanceUninstallStage> SubsequentInstanceUninstallStageResolvable)
		{
			private AtomicBoolean _recorderDisposed;
			public async Task ProceedAsync()
			{
				// These environment variables are set before the single-instance check, so every
				// launch mode gets them.
				VulkanLayerInfo.InitAndSetEnvironmentVariablesToDisableVulkanLayers();
				VulkanDriverInfoProvider.SetEnvVariablesForMissingDrivers();

				// Only enable verbose logging when running from a dev build
				if (BattlestarEnvironment.OmahaChannel != OmahaChannel.Master &&
				    BattlestarEnvironment.OmahaChannel != OmahaChannel.Dev)
				{
					// Any channel other than Master or Dev keeps output at Info and above.
					Logger.MinimumOutputLevel = Severity.Info;
				}

				if (LaunchArgs.IsTest)
				{
					// Test runs use short lock timing. A threshold of long.MaxValue means no log
					// file is ever large enough to be deleted by size.
					Lock.UseShortTiming();
					LogUtil.LogFileSizeThresholdForDeletion = long.MaxValue;
				}

				CompatibilityModeFix.FixCompatibilityIssues();

				var state = SingleInstanceRunner.Start();

				var isExit = LaunchArgs.IsExit;

				// Exit arguments pick the uninstall variant of either the primary or the
				// subsequent stage. Any other runner state throws.
				ISingleLaunchModeStage singleLaunchModeStage = state switch
				{
					SingleInstanceState.PrimaryInstance when isExit is false => PrimaryInstanceStageResolvable.Resolve(),
					SingleInstanceState.PrimaryInstance => PrimaryInstanceUninstallStageResolvable.Resolve(),
					SingleInstanceState.SubsequentInstance when isExit is false =>
						SubsequentInstanceStageResolvable.Resolve(),
					SingleInstanceState.SubsequentInstance => SubsequentInstanceUninstallStageResolvable.Resolve(),
					_ => throw new InvalidOperationException(),
				};

				// Crash reports from here on carry the selected launch stage.
				CrashReporter.UpdateAnnotation("BssProgramStage", singleLaunchModeStage.LaunchProgramStage.ToString());

				// Note that this stage can be extremely short-lived depending on the launch mode
				RecorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
					eventCode: (BattlestarEventCode)LogInstantEventWithDescriptorAndMetricCodes.BssInitializedLaunchMode,
					descriptorValue: (long)singleLaunchModeStage.LaunchProgramStage,
					metric: BssStartTime.GetTimeSinceStartMs());

				var exitOptions = await singleLaunchModeStage.ProceedAsync();

				// Normal completion always reports exit code 0. If a crash already ran this, the
				// call does nothing.
				TryLogServiceExitCodeAndDisposeRecorder(SingletonReason<AppShutdownReason>.Instance, exitCode: 0);
				// Logs are flushed after the recorder shuts down and before the exit action, so
				// the exit action runs with all output written.
				Logger.Flush();

				// Subsequent-instance stages return default ExitOptions, so ExitAction can be null
				// here.
				exitOptions.ExitAction?.Invoke();
			}

			internal void TryLogServiceExitCodeAndDisposeRecorder(IScopeInvalidationReason reason, int exitCode)
			{
				// GetAndSet makes this run at most once, whether it is first reached from the
				// crash callback or from normal completion. Later calls return at once.
				if (_recorderDisposed.GetAndSet(true))
				{
					return;
				}

				_log.Info($"trying to log service exit with exit code: {exitCode}");
				try
				{
					RecorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptor(
						BattlestarEventCode.Service_Exit,
						exitCode);
				}
				catch (Exception e)
				{
					_log.Error($"Unable to record service exit code {exitCode}: {e:full}");
				}
				finally
				{
					_log.Info($"disposing recorder.");
					RecorderModule.ShutDownRecorder(reason);
				}
			}
		}

		/// <summary>
		/// The stage to execute if this is the primary BSS instance.
		/// </summary>
		/// <param name="LaunchArgs">The program command line parameters.</param>
		/// <param name="BattlestarEnvironment">Provides access to the environment.</param>
		/// <param name="RecorderModule">Provides access to the recorder module.</param>
		/// <param name="UserAppDataDirectoryChecker">Provides access to the checker that ensures that the appdata directory is working.</param>
		/// <param name="AbortStageResolvable">Provides access to the program stage that aborts due to an account check failure.</param>
		/// <param name="PrimaryInstanceSetup">Provides access to the setup work that must be done for a primary instance.</param>
		/// <param name="RunAppStageResolvable">Provides access to the following program stage.</param>
		/// <param name="SingleInstanceRunner">Provides access to the single-instance runner.</param>
		public sealed record PrimaryInstanceStage(
			LaunchArgs LaunchArgs,
			IBattlestarEnvironment BattlestarEnvironment,
			IRecorderModule RecorderModule,
			UserAppDataDirectoryChecker UserAppDataDirectoryChecker,
			IResolvable<PrimaryInstanceStage.AbortStage> AbortStageResolvable,
			PrimaryInstanceSetup PrimaryInstanceSetup,
			IResolvable<PrimaryInstanceStage.RunAppStage> RunAppStageResolvable,
			SingleInstanceRunner SingleInstanceRunner) : ISingleLaunchModeStage
		{
			public BssProgramStage LaunchProgramStage => BssProgramStage.PrimaryBss;

			public Task<ExitOptions> ProceedAsync()
			{
				if (LaunchArgs.IsBackground == false)
				{
					// First-launch is recorded only for launches that are not background.
					RecorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.Service_FirstLaunch);
				}

				// Only do correctness check if not a test run
				if (!LaunchArgs.IsTest &&
				    !string.IsNullOrEmpty(BattlestarEnvironment.RegistryUserName) &&
				    BattlestarEnvironment.RegistryUserName != Environment.UserName)
				{
					_log.Info($"Rejecting current user {Environment.UserName:PII};",
						$"not the first-launch user {BattlestarEnvironment.RegistryUserName:PII}");
					return AbortStageResolvable.Resolve().AbortAsync(
						StringResources.UnsupportedUserTitle,
						StringResources.UnsupportedUserText_v2025.Replace("{USERNAME}",
							BattlestarEnvironment.RegistryUserName),
						ServiceExitReason.UnsupportedUser);
				}

				// Runs after the user check, so a wrong user is reported even if the appdata
				// directory is also unusable.
				if (!UserAppDataDirectoryChecker.Check())
				{
					return AbortStageResolvable.Resolve().AbortAsync(
						StringResources.GenericErrorWithErrorCodeTitle, 
						StringResources.GenericErrorWithErrorCodeDialogText_v2025.Replace("{ERROR_CODE}", ErrorCodes.FailedToAccessUserAppDataDirectory.Value),
						ServiceExitReason.FailedAppDataDirectoryCheck);
				}

				PrimaryInstanceSetup.SetUp();
				return RunAppStageResolvable.Resolve().RunAppAsync(app =>
				{
					// Subsequent instances' arguments are received only after the app has started.
					// This action is skipped if exit was already requested during startup.
					SingleInstanceRunner.StartReceivingSubsequentLaunchArgs(app.OnNewInstance);
				});
			}

			public sealed record AbortStage(
				LaunchArgs LaunchArgs,
				IDialogService DialogService,
				IExitService ExitService)
			{
				public async Task<ExitOptions> AbortAsync(string header, string body, ServiceExitReason reason)
				{
					// The dialog is suppressed for background launches and auto-update restarts,
					// but the exit happens in every case.
					if (LaunchArgs.IsBackground == false && LaunchArgs.IsAutoUpdateRestart == false)
					{
						await DialogService.ShowThemedDialogAsync(new DialogModel()
						{
							Header = header,
							Body = body,
							PrimaryAction = StringResources.GenericYesButtonText
						});
					}
					ExitService.ExitApp(IExitService.ExitType.Default, reason);
					return ExitService.ExitOptions;
				}
			}

			public sealed record RunAppStage(
				IBattlestarEnvironment BattlestarEnvironment,
				System.Windows.Threading.Dispatcher Dispatcher,
				LaunchArgs LaunchArgs,
				ICultureProvider CultureProvider,
				INotificationService NotificationService,
				IDialogService DialogService,
				IStageManager StageManager,
				IResolvable<SystemCompatibilityCheckerModule> SystemCompatibilityCheckerModuleResolvable,
				IResolvable<StartUpAppStage> StartUpAppStageResolvable,
				Google.Play.Games.DataStore.IDataStore DataStore,
				IRecorderModule RecorderModule,
				Google.Play.Games.Observables.IStatePersister StatePersister,
				BssStartTime BssStartTime,
				IExitService ExitService,
				IResolvable<Theme.API.IThemeResources> ThemeResourcesResolvable) : IAsyncDisposable
			{
				private SystemCompatibilityCheckerModule? _systemCompatibilityCheckerModule;

				public Task<ExitOptions> RunAppAsync(Action<App>? postStartupAction)
				{
					// The startup work is queued on the dispatcher and runs once
					// RunApplicationUntilExit pumps it. With OnlyOnFaulted, Exception is never
					// null in the continuation.
					Dispatcher.InvokeAsync(() => StartUpApp(postStartupAction))
						.Task.ContinueWith(task => Fatality.Finish(task.Exception!),
							TaskContinuationOptions.OnlyOnFaulted);

					// This blocks until the application exits. Teardown then runs, including when
					// startup returned early or the app exited.
					ExitService.RunApplicationUntilExit();

					return TearDownAppAsync();
				}

				private void StartUpApp(Action<App>? postStartupAction)
				{
					// The splash is skipped for dev environments, when disabled in settings, for
					// background launches, and for quiet auto-update restarts.
					if (BattlestarEnvironment.IsDev
					    || !HpSettings.Default.ShowSetupSplashScreen
					    || LaunchArgs.IsBackground
					    || LaunchArgs is { IsQuiet: true, IsAutoUpdateRestart: true })
					{
						StartUpAppAsync(postStartupAction);
					}
					else
					{
						// Resolved only for its side effect, before any splash screen is shown.
						_ = ThemeResourcesResolvable.Resolve();

						// Only the "en" language gets the animated splash. Every other language
						// gets the simplified one.
						if (CultureProvider.GetLanguage() == "en")
						{
							// WhenAll keeps the splash up for at least
							// SetupSplashScreenMinDuration, even when startup finishes sooner. The
							// setting must parse as a TimeSpan.
							NotificationService.ShowAnimatedSplashScreen(
								taskToRun: () => Task.WhenAll(
									Task.Delay(TimeSpan.Parse(HpSettings.Default.SetupSplashScreenMinDuration)),
									StartUpAppAsync(postStartupAction)),
								blocking: false);
						}
						else
						{
							NotificationService.ShowSimplifiedSplashScreen(
								taskToRun: () => Task.WhenAll(
									Task.Delay(TimeSpan.Parse(HpSettings.Default.SetupSplashScreenMinDuration)),
									StartUpAppAsync(postStartupAction)),
								blocking: false);
						}
					}
				}

				private async Task StartUpAppAsync(Action<App>? postStartupAction)
				{
					try
					{
						_log.Info("--",
							$"{BattlestarEnvironment.ProductName} Service",
							$"v{BattlestarEnvironment.Version}",
							$"({BattlestarEnvironment.OmahaChannel})",
							"starting up --");
						_log.Info($"Language ({CultureProvider.GetLanguage()}),", $"region ({CultureProvider.GetRegion()})");

						DialogService.Enabled = LaunchArgs.IsBackground == false
						                        && LaunchArgs.IsQuiet == false
						                        && LaunchArgs.IsTest == false;

						StageManager.EnsureRunnable(
							waitForDispatch: true);

						_systemCompatibilityCheckerModule = SystemCompatibilityCheckerModuleResolvable.Resolve();
						// Background launches pass shouldExit true. A failed check returns without
						// starting the app or calling postStartupAction.
						if (!await _systemCompatibilityCheckerModule.CheckSystemCompatibilityAsync(
							    quiet: LaunchArgs.IsBackground))
						{
							return;
						}

						DialogService.Enabled = LaunchArgs.IsBackground == false && LaunchArgs.IsTest == false;
						var startedUpApp = StartUpAppStageResolvable.Resolve().StartUpApp();

						// If the app has initiated program exit we do not want to launch anything new
						if (!ExitService.ExitAppCalled)
						{
							postStartupAction?.Invoke(startedUpApp);
						}
					}
					catch (Exception e)
					{
						// StartUpAppAsync is not awaited by its callers, so exceptions are routed
						// to Fatality.Finish here instead of being lost.
						Fatality.Finish(e);
					}
				}

				private async Task<ExitOptions> TearDownAppAsync()
				{
					_log.Info("Awaiting final logging");
					// The module is null if startup failed or returned before the compatibility
					// check, so the wait is skipped.
					await (_systemCompatibilityCheckerModule?.WaitUntilAnalysisLoggingCompletesAsync() ??
					       Task.CompletedTask);
					RecorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
						eventCode: (BattlestarEventCode)LogInstantEventWithDescriptorAndMetricCodes
							.BssTearDownRunAppStageStarted,
						descriptorValue: (long)StageManager.CurrentStageToEventDescriptor(),
						metric: BssStartTime.GetTimeSinceStartMs());
					// Teardown order: the top-level scope is destructed, then state persistence is
					// finalized, then the data store is flushed.
					await DisposeAsync();
					await StatePersister.FinalizePersistenceAsync();
					_log.Info("State persistence finalized.");
					await DataStore.FlushAsync();
					_log.Info("--",
						$"{BattlestarEnvironment.ProductName} Service",
						$"v{BattlestarEnvironment.Version}",
						"exiting gracefully --");

					return ExitService.ExitOptions;
				}

				public async ValueTask DisposeAsync()
				{
					await TopLevelScope.DestructAsync(SingletonReason<AppShutdownReason>.Instance);
				}
			}

			/// <summary>
			/// The stage to execute to carry out the run of an app BSS instance.
			/// </summary>
			/// <param name="App">Provides access to the app.</param>
			public sealed record StartUpAppStage(App App)
			{
				public App StartUpApp()
				{
					App.OnStartup();
					return App;
				}
			}
		}
		
		/// <summary>
		/// The stage to execute if this is the primary BSS instance being uninstalled.
		/// </summary>
		/// <param name="ExitService">Provides access to the mechanism for carrying out the exit of BSS.</param>
		public sealed record PrimaryInstanceUninstallStage(IExitService ExitService) : ISingleLaunchModeStage
		{
			public BssProgramStage LaunchProgramStage => BssProgramStage.UninstallingPrimaryBss;

			public async Task<ExitOptions> ProceedAsync()
			{
				_log.Info(
					"Primary instance asked to exit; exiting immediately.");
				// The primary instance skips app startup entirely and exits, moving the uninstall
				// to RunningUninstall.
				await ExitService.ExitAppForUninstallAsync(newUninstallStage: UninstallStages.RunningUninstall);
				return ExitService.ExitOptions;
			}
		}

		/// <summary>
		/// The stage to execute if this is a subsequent BSS instance.
		/// </summary>
		/// <param name="LaunchArgs">The program command line parameters.</param>
		/// <param name="SingleInstanceRunner">Provides access to the single instance mode runner.</param>
		public sealed record SubsequentInstanceStage(
			SingleInstanceRunner SingleInstanceRunner,
			LaunchArgs LaunchArgs) : ISingleLaunchModeStage
		{
			public BssProgramStage LaunchProgramStage => BssProgramStage.SubsequentBss;

			public Task<ExitOptions> ProceedAsync()
			{
				// This instance only forwards its arguments. The default ExitOptions carries no
				// exit action.
				SingleInstanceRunner.SendLaunchArgsToPrimaryInstance(LaunchArgs);

				// BSS should exit for this launch mode
				return Task.FromResult(default(ExitOptions));
			}
		}

		/// <summary>
		/// The stage to execute if this is a subsequent BSS instance being uninstalled.
		/// </summary>
		/// <param name="LaunchArgs">The program command line parameters.</param>
		/// <param name="SingleInstanceRunner">Provides access to the single instance mode runner.</param>
		/// <param name="UninstallModeRunner">Provides access to the uninstall mode runner.</param>
		public sealed record SubsequentInstanceUninstallStage(
			SingleInstanceRunner SingleInstanceRunner,
			LaunchArgs LaunchArgs,
			IUninstallModeRunner UninstallModeRunner) : ISingleLaunchModeStage
		{
			public BssProgramStage LaunchProgramStage => BssProgramStage.UninstallingSubsequentBss;

			public async Task<ExitOptions> ProceedAsync()
			{
				SingleInstanceRunner.SendLaunchArgsToPrimaryInstance(LaunchArgs);
				// Arguments are forwarded before the uninstall stage moves to RunningMainFlow.
				await UninstallModeRunner.OnExitAsync(uninstallStagesToRun: UninstallStages.RunningMainFlow);
				return default;
			}
		}

		private interface ISingleLaunchModeStage
		{
			BssProgramStage LaunchProgramStage { get; }

			Task<ExitOptions> ProceedAsync();
		}
	}
}
