/*
 * Tracks which non-system Android app is in front on a running emulator, keeps the list of
 * installed non-system packages, and adds up per-package time during which the user was active
 * while that app was in front. Once the emulator controller scope is active, MonitorAppsAsync
 * subscribes to user-activity and app-exit events, then runs each emulator state change through
 * HandleEmulatorStateChanges before CommitThirdPartyAppStateChanges publishes the outcome to
 * ThirdPartyAppsStateObservable. Accumulated times are sent as recorder metrics and cleared when
 * the user goes idle or the emulator stops. Leaving a foreground app may open feedback, at most
 * once per throttle window.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Recorder.API;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppSession
{
	public class DevAppMonitorModule
			: Module<Visible, BssStages.DevEmulator>,
				IDevAppMonitorModule
	{
		private static readonly Logger _log = Logger.ForEnclosingType();
		private readonly IEmulatorModule _emulatorModuleRef;
		private readonly IFeedbackModule _feedbackModuleRef;
		private readonly IClock _clock;
		private readonly IRecorderLogger _recorderLoggerRef;
		private readonly IUserActivityMonitor _userActivityMonitor;
		private readonly IBattlestarEnvironment _battlestarEnvironment;
		/// <summary>
		/// Active foreground time per package since the last flush, written both by the state loop
		/// and by the user-activity handler, so every access takes the lock below.
		/// </summary>
		private readonly Dictionary<string, TimeSpan> _foregroundTimeByPackageName;
		private readonly object _foregroundTimeByPackageNameLock = new object();
		/// <summary>
		/// Emulator state stored at the last foreground switch, used to tell a fresh launch from a
		/// return to an app that already had a running task.
		/// </summary>
		private EmulatorState _lastEmulatorState;
		/// <summary>
		/// Start of the stretch now being counted for CurrentPackage; reset on each foreground
		/// switch and when the user becomes active again.
		/// </summary>
		private DateTimeOffset _userActiveAndAppInForegroundLatestTimestamp;
		private List<string> _installedPackages = new List<string>();

		public string CurrentPackage { get; private set; }
		public long CurrentPackageVersionCode { get; private set; }

		/// <summary>
		/// LastFeedbackTime starts at MinValue, so the first feedback launch is never throttled.
		/// </summary>
		internal TimeSpan FeedbackThrottleTimeSpan { get; set; } = TimeSpan.FromHours(1);
		internal DateTimeOffset LastFeedbackTime { get; private set; } = DateTimeOffset.MinValue;

		public DevAppMonitorModule(
				IEmulatorModule emulatorModuleRef,
				IFeedbackModule feedbackModuleRef,
				IClock clock,
				IUserActivityMonitor userActivityMonitor,
				IRecorderModule recorderModuleRef,
				IBattlestarEnvironment battlestarEnvironment)
		{
			_emulatorModuleRef = Require.NotNull(emulatorModuleRef);
			_feedbackModuleRef = Require.NotNull(feedbackModuleRef);
			// Unlike the other dependencies, a null clock is allowed and falls back to the shared
			// instance.
			_clock = clock ?? Clock.Instance;
			_recorderLoggerRef = Require.NotNull(recorderModuleRef).GlobalRecorderLogger;
			_foregroundTimeByPackageName = new Dictionary<string, TimeSpan>();
			_userActivityMonitor = Require.NotNull(userActivityMonitor);
			_battlestarEnvironment = Require.NotNull(battlestarEnvironment);

			// Monitor whenever emulator attributes change
			WhenActive(_emulatorModuleRef.Controller).AsyncCall(MonitorAppsAsync);
		}

		private void HandleAppExitRequest(object unusedSender, AppExitRequestedArgs unusedArgs)
		{
			// Queued as a background operation so the event raiser does not wait for the hide and
			// exit calls.
			BackgroundOperations.Add(HideEmulatorWindowAsync());
		}

		private async Task HideEmulatorWindowAsync()
		{
			try
			{
				// Each controller is resolved through WhenActive; if a scope ends meanwhile,
				// ScopeInvalidatedException reaches the first catch. The window is hidden before
				// the app is told to exit.
				var emulatorReadyController = await WhenActive(_emulatorModuleRef.Controller)
					.BlockingReturn(c => c.GetEmulatorReadyScope());
				var emulatorSurfaceRequestsController = await WhenActive(emulatorReadyController)
					.BlockingReturn(c => c.GetSurfaceRequestsController());
				await WhenActive(emulatorSurfaceRequestsController)
					.AsyncCall(c => c.HideWindowAsync(
						new HideWindowRequest { Title = _battlestarEnvironment.ApplicationNameWithSuffix }));

				var emulatorAndroidUserRequestsController = await WhenActive(emulatorReadyController)
					.BlockingReturn(c => c.GetAndroidUserRequestsController());
				await WhenActive(emulatorAndroidUserRequestsController)
					.AsyncCall(c => c.ExitCurrentAppAsync(new ExitGameRequest()));
			}
			catch (ScopeInvalidatedException)
			{
				_log.Error($"unable to exit app as emulator is not runnable. Should never happen!");
				return;
			}
			catch (Exception e)
			{
				_log.Error($"unable to exit app due to an unexpected error: {e:full}");
				return;
			}
		}

		public MutableProtoObservable<ThirdPartyAppsState> ThirdPartyAppsStateObservable { get; } =
			new MutableProtoObservable<ThirdPartyAppsState>(new ThirdPartyAppsState());

		private async Task MonitorAppsAsync(CancellationToken cancellationToken)
		{
			_userActivityMonitor.UserActivityEventHandler += HandleUserActivityEvent;
			_userActivityMonitor.StartMonitoring();

			_emulatorModuleRef.AppExitRequested += HandleAppExitRequest;
			try
			{
				// Loops until cancellation; the finally block then removes the handlers added
				// above.
				await foreach (var emulatorState in _emulatorModuleRef.ObservableEmulatorState.AllChangesAsync(
						cancellationToken))
				{
					var runningPackageBeforeEmulatorStateChange = CurrentPackage;
					// Copy taken before HandleEmulatorStateChanges replaces _installedPackages, so
					// the commit step can compare before and after.
					var installedPackagesBeforeEmulatorStateChange = _installedPackages.ToList();
					HandleEmulatorStateChanges(emulatorState);
					CommitThirdPartyAppStateChanges(
						runningPackageBeforeEmulatorStateChange, installedPackagesBeforeEmulatorStateChange);
				}
			}
			finally
			{
				_emulatorModuleRef.AppExitRequested -= HandleAppExitRequest;
				_userActivityMonitor.StopMonitoring();
				_userActivityMonitor.UserActivityEventHandler -= HandleUserActivityEvent;
			}
		}

		private void CommitThirdPartyAppStateChanges(
				string runningPackageBeforeEmulatorStateChange,
				List<string> installedPackagesBeforeEmulatorStateChange)
		{
			var isTherePackageChange =
					runningPackageBeforeEmulatorStateChange != null
					&& runningPackageBeforeEmulatorStateChange != CurrentPackage;
			// Both count and membership are checked; for example [a,b] becoming [a,c] keeps the
			// count but b is missing, so it counts as a change.
			var isInstalledPackageChange =
					installedPackagesBeforeEmulatorStateChange.Count != _installedPackages.Count
					|| !installedPackagesBeforeEmulatorStateChange.All(_installedPackages.Contains);

			if (isTherePackageChange || isInstalledPackageChange)
			{
				ThirdPartyAppsStateObservable.Mutate(state =>
				{
					// A null or empty CurrentPackage is published as an empty string.
					state.ActiveApp = !string.IsNullOrEmpty(CurrentPackage) ? CurrentPackage : string.Empty;
					state.InstalledApps = _installedPackages.ToList();
					return true;
				});
			}
		}

		private void HandleEmulatorStateChanges(EmulatorState emulatorState)
		{
			if (emulatorState.IsRunning())
			{
				// Without app data the state is ignored entirely, keeping the previous installed
				// list and foreground package.
				var appsContainer = emulatorState.SystemAndroidUserState()?.Apps;
				if (appsContainer == null)
					return;
				_installedPackages = appsContainer.InstalledApps
						.Where(app => !app.IsSystemApp).Select(app => app.PackageName).ToList();

				var foregroundTask = emulatorState.SystemAndroidUserState()?.GetForegroundTask();
				// The installed list is already updated here, but the foreground package stays
				// unchanged.
				if (foregroundTask == null)
					return;

				var newForegroundPackage = foregroundTask.PackageName;
				// Null when the package is not among installed apps, which makes the check below
				// return without switching.
				var newForegroundVersionCode = GetVersionCodeFromApps(newForegroundPackage, appsContainer);

				if (!string.IsNullOrEmpty(newForegroundPackage))
				{
					// A system app in front counts as no dev app: CurrentPackage becomes null,
					// though its version code is still stored.
					if (GetInstalledApp(appsContainer, newForegroundPackage)?.IsSystemApp == true)
					{
						_log.Info($"System app detected in the foreground: {newForegroundPackage}");
						newForegroundPackage = null;
					}
				}

				// Nothing changes when the same package is still in front.
				if (string.Equals(newForegroundPackage, CurrentPackage) || !newForegroundVersionCode.HasValue)
					return;

				// Leaving a dev app can trigger feedback, and its last stretch counts only while
				// the user is active.
				if (!string.IsNullOrEmpty(CurrentPackage))
				{
					LaunchFeedback(new LaunchFeedbackRequest() { LastLaunchedDevPackage = CurrentPackage });

					if (_userActivityMonitor.IsUserActive())
					{
						var timeSpentForCurrentPackage = _clock.Now - _userActiveAndAppInForegroundLatestTimestamp;
						UpdateForegroundTime(CurrentPackage, timeSpentForCurrentPackage);
					}
				}

				if (!string.IsNullOrEmpty(newForegroundPackage))
				{
					// Found among the previous state's running tasks means the app was brought
					// back rather than launched.
					var foregroundTaskBeforeEmulatorStateUpdated =
						_lastEmulatorState?.SystemAndroidUserState()?.Tasks?.RunningTasks
							.FirstOrDefault(task => task.PackageName == newForegroundPackage);
					if (foregroundTaskBeforeEmulatorStateUpdated == null)
					{
						_log.Info($"App {newForegroundPackage} has launched.");
					}
				}

				CurrentPackage = newForegroundPackage;
				CurrentPackageVersionCode = newForegroundVersionCode.Value;
				_userActiveAndAppInForegroundLatestTimestamp = _clock.Now;
				_lastEmulatorState = emulatorState;
				return;
			}

			// On shutdown the final stretch is counted and all totals are flushed.
			if (emulatorState.IsStopping())
			{
				if (!string.IsNullOrEmpty(CurrentPackage) && _userActivityMonitor.IsUserActive())
				{
					var timeSpentForCurrentPackage = _clock.Now - _userActiveAndAppInForegroundLatestTimestamp;
					UpdateForegroundTime(CurrentPackage, timeSpentForCurrentPackage);
				}
				LogForegroundTime();
			}
		}

		private void LaunchFeedback(LaunchFeedbackRequest request)
		{
			var now = _clock.Now;
			// Example with a one-hour throttle: after feedback at 10:00, a switch at 10:40 is
			// throttled with 20 minutes left, and one at 11:00 launches again.
			if (now >= LastFeedbackTime + FeedbackThrottleTimeSpan)
			{
				_log.Warn(
					$"Launching feedback when non-Google package {request.LastLaunchedDevPackage}",
					$"was switched to background (Dev)");
				_feedbackModuleRef.LaunchFeedback(request);
				LastFeedbackTime = now;
			}
			else
			{
				var remainingThrottleTime = LastFeedbackTime + FeedbackThrottleTimeSpan - now;
				_log.Info($"Feedback window throttled. {remainingThrottleTime} minutes left.");
			}
		}

		private static long? GetVersionCodeFromApps(string packageName, AndroidApps apps)
		{
			// Exact string match; a null package matches nothing and yields null.
			return apps?.InstalledApps.FirstOrDefault(app => app.PackageName.Equals(packageName))?.VersionCode;
		}

		private void LogForegroundTime()
		{
			using var _ = Lock.On(_foregroundTimeByPackageNameLock);
			// Seconds are truncated, so 90.9 seconds is logged as 90.
			foreach (var (packageName,foregroundTime) in _foregroundTimeByPackageName)
			{
				_recorderLoggerRef.LogInstantEventWithMetric(
						BattlestarEventCode.ForegroundTime, (long)foregroundTime.TotalSeconds, packageName);
			}
			// Cleared so each interval is reported only once.
			_foregroundTimeByPackageName.Clear();
		}

		private void UpdateForegroundTime(string packageName, TimeSpan foregroundTime)
		{
			using var _ = Lock.On(_foregroundTimeByPackageNameLock);
			if (_foregroundTimeByPackageName.ContainsKey(packageName))
			{
				// Adds to an existing total or starts a new entry.
				_foregroundTimeByPackageName[packageName] += foregroundTime;
				return;
			}
			_foregroundTimeByPackageName.Add(packageName, foregroundTime);
		}

		private void HandleUserActivityEvent(object sender, UserActivityEventArgs eventArgs)
		{
			if (eventArgs.UserBecameActive)
			{
				// The stretch is backdated to the last user activity, because the user was already
				// active by then.
				_userActiveAndAppInForegroundLatestTimestamp = _clock.Now - eventArgs.TimespanSinceLastUserActivity;
				return;
			}

			if (eventArgs.UserBecameIdle)
			{
				if (!string.IsNullOrEmpty(CurrentPackage))
				{
					// Idle time before the idle event is subtracted; for example a start at 10:00,
					// an idle event at 10:15 and 5 idle minutes count 10 minutes.
					var timeSpentForCurrentPackage
							= _clock.Now - _userActiveAndAppInForegroundLatestTimestamp
							- eventArgs.TimespanSinceLastUserActivity;
					UpdateForegroundTime(CurrentPackage, timeSpentForCurrentPackage);
				}
				LogForegroundTime();
				return;
			}

			// Reached only when neither flag is set.
			_log.Error($"Activity handler was notified with an invalid event:",
					$"UserBecameActive: {eventArgs.UserBecameActive},",
					$"UserBecameIdle: {eventArgs.UserBecameIdle},",
					$"TimespanSinceLastUserActivity: {eventArgs.TimespanSinceLastUserActivity}");
		}

		/// <summary>
		/// Get an app if it's currently installed.
		/// </summary>
		public V1.App GetInstalledApp(AndroidApps apps, string packageName)
		{
			// Null-safe for both the container and its list; returns null when the package is
			// absent.
			return apps?.InstalledApps?.FirstOrDefault(app => app.PackageName.Equals(packageName));
		}
	}
}
