/*
 * Fetches server-side notifications for the signed-in account of the foreground instance and shows
 * at most one of them as a Windows toast. The module activates once both the toast notification
 * state controller and the instances controller are available. While active, it clears server
 * toasts whenever the foreground instance changes. Background work runs only on the first
 * StartBackgroundWorkAsync call and is limited by an hourly rate limit and a two-minute timeout.
 * Each fetch resolves the foreground instance, then its authenticated account, builds a request
 * from client, app library and settings state, picks the first unseen valid notification, caches
 * its image on disk and shows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.BackgroundWork;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.Resources;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Hpe.Service.ToastNotifications {
	// This module is responsible for delayed fetching of server side activated notifications and showing it to the user.
	public sealed class ServerNotificationModule : Module<Runnable, GooglePlayGames>, IServerNotificationModule {
		/// <summary>
		/// Cached images live in this subfolder of LocalAppDataDir, one file per notification id.
		/// </summary>
		private const string NotificationImageFolderName = "notification_image_cache";
		/// <summary>
		/// Length of the hashed file name stem; with ".png" appended, each cached file name is 36
		/// characters.
		/// </summary>
		private const int NotificationImageFileNameLength = 32;

		private static readonly Logger _log = Logger.ForEnclosingType();

		private readonly IToastNotificationService _toastNotificationService;
		private readonly IBackgroundWorkModule _backgroundWorkModule;
		private readonly IClientStateModule _clientStateModule;
		private readonly IAppLibraryModule _appLibraryModule;
		private readonly IGatewayClientModule _gatewayClientModule;
		private readonly IClock _clock;
		private readonly IDelayer _delayer;
		private readonly IIoOperations _ioOperations;
		private readonly IHttpRequestManager _httpRequestManager;
		private readonly IBattlestarEnvironment _battlestarEnvironment;
		private readonly INotificationAttributionHelper _attributionHelper;
		private readonly IInstancesModule _instancesModule;

		private readonly Scope _operationScope;
		/// <summary>
		/// Flipped to true by the first StartBackgroundWorkAsync call and never reset, so
		/// background work runs at most once per module instance.
		/// </summary>
		private AtomicBoolean _wasBackgroundWorkStarted;
		/// <summary>
		/// Assigned together with _instancesController in OperateModuleAsync; readers first await
		/// _operationScope activation so these are set before use.
		/// </summary>
		private IToastNotificationStateController _toastNotificationStateController;
		private IInstancesController _instancesController;

		/// <summary>
		/// The comparison is strictly greater. For example, with a last attempt at 10:00, a call at
		/// 10:59 is skipped and one at 11:01 proceeds.
		/// </summary>
		private static readonly TimeSpan _getNotificationsCallRateLimit = TimeSpan.FromHours(1);
		/// <summary>
		/// Checked against each file's creation time on every image caching attempt.
		/// </summary>
		private static readonly TimeSpan _maxImageCacheAge = TimeSpan.FromDays(5);
		/// <summary>
		/// Upper bound for the whole background fetch, including waiting for activation and the
		/// backend call.
		/// </summary>
		private static readonly TimeSpan _maxWorkTime = TimeSpan.FromMinutes(2);

		public ServerNotificationModule(
			IToastNotificationService toastNotificationService,
			IToastNotificationStateModule toastNotificationStateModule,
			IBackgroundWorkModule backgroundWorkModule,
			IClientStateModule clientStateModule,
			IAppLibraryModule appLibraryModule,
			IGatewayClientModule gatewayClientModule,
			IClock clock,
			IDelayer delayer,
			IIoOperations ioOperations,
			IHttpRequestManager httpRequestManager,
			IBattlestarEnvironment battlestarEnvironment,
			INotificationAttributionHelper attributionHelper,
			IInstancesModule instancesModule) {
			_toastNotificationService = Require.NotNull(toastNotificationService);
			// Only its Controller is used, as an activation dependency, so the module itself is
			// not stored.
			Require.NotNull(toastNotificationStateModule);
			_backgroundWorkModule = Require.NotNull(backgroundWorkModule);
			_clientStateModule = Require.NotNull(clientStateModule);
			_appLibraryModule = Require.NotNull(appLibraryModule);
			_gatewayClientModule = Require.NotNull(gatewayClientModule);
			_clock = Require.NotNull(clock);
			_delayer = Require.NotNull(delayer);
			_ioOperations = Require.NotNull(ioOperations);
			_httpRequestManager = Require.NotNull(httpRequestManager);
			_battlestarEnvironment = Require.NotNull(battlestarEnvironment);
			_attributionHelper = Require.NotNull(attributionHelper);
			_instancesModule = Require.NotNull(instancesModule);

			// The scope becomes active once both controllers are available, and OperateModuleAsync
			// then receives them.
			_operationScope = WhenActive(toastNotificationStateModule.Controller, instancesModule.Controller)
				.AsyncCall(OperateModuleAsync);
		}

		private Task OperateModuleAsync(
			IToastNotificationStateController toastNotificationStateController,
			IInstancesController instancesController,
			CancellationToken cancellationToken) {
			_toastNotificationStateController = toastNotificationStateController;
			_instancesController = instancesController;
			// The returned task runs for as long as the activation lasts, so the foreground
			// monitor stops when the scope is deactivated.
			return MonitorForegroundInstanceAsync(cancellationToken);
		}

		// When the foreground instance changes, remove all currently active notifications to prevent
		// a session call from being made for a notification displayed for a different instance.
		private async Task MonitorForegroundInstanceAsync(CancellationToken cancellationToken) {
			await foreach (StateChange<InstanceId> change in _instancesModule.ObservableState
				.AllChangesOfAsync(state => state.ForegroundInstanceId, cancellationToken)) {
				(InstanceId oldForegroundInstanceId, _) = change;
				// A null old id means no instance was in the foreground before, so there are no
				// toasts from another instance to clear.
				if (oldForegroundInstanceId != null) {
					_toastNotificationService.RemoveNotifications(ToastNotificationType.Server);
					_log.Info($"Removed all server notifications from the Windows notification center due ",
						$"to foreground instance change");
				}
			}
		}

		public Task ForceGetNotificationsAsync() {
			// Skips the once-only flag, the rate limit and the two-minute timeout, but still
			// records the attempt time. The bool result is discarded.
			return GetAndShowNotificationsAsync(CancellationToken.None);
		}

		/// <summary>
		/// This test path neither records an attempt, marks the notification as shown, nor logs a
		/// display event, so the same campaign can be shown repeatedly.
		/// </summary>
		public async Task GetAndShowTestCrmNotificationAsync(long crmCampaignId, string countryCode, string languageCode) {
			await ExecuteWithAuthenticatedAccountAsync(
				async (authenticatedAccountController, instanceId, cancellationToken) => {
					Notification notification = await FetchTestCrmNotificationForAccountAsync(
						authenticatedAccountController, instanceId, crmCampaignId, countryCode, languageCode);
					return await TryShowNotificationAsync(notification, instanceId, cancellationToken);
				});
		}

		private async Task<Notification> FetchTestCrmNotificationForAccountAsync(
			IAuthenticatedAccountController authenticatedAccountController,
			InstanceId instanceId,
			long crmCampaignId,
			string countryCode,
			string languageCode) {
			TestFetchCrmNotificationRequest request = new()
			{
				CrmCampaignId = crmCampaignId,
				CountryCode = countryCode,
				LanguageCode = languageCode,
			};

			Notification notification = await _gatewayClientModule
				.TestFetchCrmNotificationAsync(request, authenticatedAccountController);
			_log.Info($"TestFetchCrmNotificationAsync RPC called");

			// A null reply is replaced by a placeholder with the fixed id "crm_debug" that opens
			// the home deep link, so the tester still gets a visible toast.
			if (notification != null) {
				return notification;
			}

			_log.Info($"No valid CRM notification found");
			return new()
			{
				Id = new NotificationId { Id = "crm_debug" },
				Message = new NotificationMessage
				{
					TitleText = StringResources.CrmNotificationNotFoundTitle,
					BodyText = StringResources.CrmNotificationNotFoundBody,
					Action = new NotificationAction
					{
						OpenDeepLink = new ActionOpenDeeplink { Url = "googleplaygames://deeplink/home" }
					}
				}
			};
		}

		public async Task StartBackgroundWorkAsync() {
			// Only the call that changes the flag from false to true continues, and later calls
			// return immediately.
			if (!_wasBackgroundWorkStarted.CompareAndSet(false, true)) {
				return;
			}

			// Linked to module shutdown, so either shutdown or the timeout below cancels the
			// token.
			using var cancellationTokenSource = ModuleShutdownToken.CreateLinkedCancellationTokenSource();
			// Not awaited, so the timer runs alongside the work and cancels the token after two
			// minutes.
			cancellationTokenSource.CancelAfterAsync(_delayer, _maxWorkTime);

			try {
				_log.Info($"Beginning background work");
				using (_backgroundWorkModule.StartNewBackgroundWork()) {
					// Wait for module to initialize.
					await _operationScope.WaitForActivationAsync();

					// Checked only after activation because the last attempt time comes from the
					// persisted state controller.
					if (!IsCallingGetNotificationsAllowedByRateLimit()) {
						_log.Info($"Not requesting server notifications due to call rate limit");
						return;
					}

					_log.Info($"Calling GetAndShowNotificationsAsync");
					bool wereCallsMade = await GetAndShowNotificationsAsync(cancellationTokenSource.Token);
					cancellationTokenSource.Cancel(); // Cancel the scenario in case there is an ongoing backend call.

					// False covers no signed-in account, no new valid notification, a failed toast
					// display, and cancellation swallowed inside
					// ExecuteWithAuthenticatedAccountAsync.
					if (!wereCallsMade) {
						_log.Warn($"Calling GetAndShowNotificationsAsync failed.");
					}
				}
			} catch (OperationCanceledException) {
				// Reached when the timeout or shutdown cancels the linked token, because
				// ExecuteWithAuthenticatedAccountAsync rethrows cancellation caused by its
				// caller's token.
				_log.Warn($"Calling GetAndShowNotificationsAsync timed out.");
			}
		}

		private Task<bool> GetAndShowNotificationsAsync(CancellationToken cancellationToken) {
			return ExecuteWithAuthenticatedAccountAsync(
				GetAndShowNotificationsAsyncAfterUserSignInAsync,
				cancellationToken);
		}

		private async Task<bool> GetAndShowNotificationsAsyncAfterUserSignInAsync(
			IAuthenticatedAccountController authenticatedAccountController,
			InstanceId instanceId,
			CancellationToken cancellationToken) {
			_log.Info($"Signin completed, calling GetNotifications for {instanceId}");

			// Saved before the RPC, so a failing or hanging call still counts against the hourly
			// rate limit.
			_toastNotificationStateController.SaveGetNotificationsAttempt();

			GetNotificationsRequest request = CreateGetNotificationsRequest();
			List<Notification> notifications = await _gatewayClientModule
				.GetNotificationsAsync(request, authenticatedAccountController, cancellationToken);
			_log.Info($"GetNotifications called");

			// Null when the server list is empty or every entry is already shown or invalid.
			Notification notification = ChooseNotificationToShow(notifications);
			if (notification == null) {
				_log.Info($"No new server notifications found");
				return false;
			}

			_log.Info($"Server notification found");

			bool wasShown = await TryShowNotificationAsync(notification, instanceId, cancellationToken);
			if (wasShown) {
				// Recording the id keeps ChooseNotificationToShow from choosing this notification
				// again on later fetches.
				_toastNotificationStateController.MarkNotificationAsShown(notification.Id.Id);
				RecordDetails recordDetails = new() {
					ServerNotificationDetails = new ServerNotificationDetails {
						NotificationId = notification.Id.Id
					}
				};
				// The campaign id is attached only when analytics exist and explicitly carry one.
				if (notification.Analytics?.HasCampaignId == true) {
					recordDetails.ServerNotificationDetails.CampaignId = notification.Analytics.CampaignId;
				}
				authenticatedAccountController.RecorderLogger.LogInstantEvent(
					(BattlestarEventCode)ServiceCollectEventId.ServerNotificationDisplay, recordDetails);
				_log.Info($"Server notification shown: {notification.Id.Id}");
			}

			return wasShown;
		}

		/// <summary>
		/// Performs an asynchronous action using an authenticated account. The authenticated account
		/// controller and the instance ID are picked up after the first module activation, otherwise
		/// <c>null</c> and <c>default</c> are returned correspondingly. The action is performed within a scope
		/// for the entire account, i.e. until the refresh token is removed.
		/// </summary>
		/// <remarks>
		/// Although the action happens later than the call to this method, it's guaranteed that at the point
		/// when the action begins invocation, both the authenticated account controller and the action scope
		/// are actual and non-<c>null</c>.
		/// </remarks>
		private async Task<T> ExecuteWithAuthenticatedAccountAsync<T>(
			Func<IAuthenticatedAccountController, InstanceId, CancellationToken, Task<T>> action,
			CancellationToken cancellationToken = default) {
			_log.Info($"Acquiring account credentials to {action.Method.Name}");
			try {
				// WaitAsync lets the caller's token abandon the wait, but it does not cancel the
				// activation itself.
				await _operationScope.WaitForActivationAsync().WaitAsync(cancellationToken);
				Scoped<IInstanceController> foregroundInstanceControllerScoped = _instancesController.GetForegroundInstanceScope();
				return await WhenActive(foregroundInstanceControllerScoped).AsyncReturn(
					async (instanceController, _) => {
						Scoped<IAuthenticatedAccountController> authenticatedAccountControllerScoped = instanceController.AccountController.GetAuthenticatedScope();
						// No signed-in account in the foreground instance yields default, which is
						// false for the bool callers.
						if (!authenticatedAccountControllerScoped.IsActive) {
							return default;
						}
						// The action gets a token from the account scope, and WithCancellation
						// also ties it to the caller's token, so sign-out or caller cancellation
						// can stop it.
						return await WhenActive(authenticatedAccountControllerScoped).AsyncReturn(
							(authenticatedAccountController, ct) => action(authenticatedAccountController, instanceController.InstanceId, ct))
							.WithCancellation(cancellationToken);
					});
			} catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested) {
				_log.Info($"Operation canceled while getting an authenticated account to {action.Method.Name}", $"{e:full}");
				return default;
			}
		}

		private async Task<bool> TryShowNotificationAsync(Notification notification, InstanceId instanceId, CancellationToken cancellationToken) {
			// May be null when there is no image or caching failed, and the converter then
			// receives a null image URI.
			Uri uri = await TryCacheNotificationImageAsync(notification, cancellationToken);
			ToastNotification toastNotification = ServerNotificationConverter.ConvertToToast(
				notification, uri, instanceId.AsExplicitString(), _attributionHelper.GetAttributionTextForInstance(instanceId));
			return _toastNotificationService.TryShowNotification(toastNotification);
		}

		private Notification ChooseNotificationToShow(IEnumerable<Notification> notifications) {
			PersistentToastNotificationState state = _toastNotificationStateController.ObservableState.GetCurrentState();
			// Server order decides priority. A notification is skipped if its id is already in
			// ShownNotifications or it fails IsValidNotification.
			return notifications.FirstOrDefault(n => !state.ShownNotifications.ContainsKey(n.Id.Id) && ServerNotificationConverter.IsValidNotification(n));
		}

		private bool IsCallingGetNotificationsAllowedByRateLimit() {
			DateTimeOffset lastAttempt = DateTimeOffset.FromUnixTimeMilliseconds(_toastNotificationStateController
				.ObservableState.GetCurrentState().LastGetNotificationsAttempt?.TimestampMs ?? 0L);
			return _clock.UtcNow - lastAttempt > _getNotificationsCallRateLimit;
		}

		private GetNotificationsRequest CreateGetNotificationsRequest() {
			GetNotificationsRequest request = new() {
				ClientState = new BattlestarClientState(),
				UserState = new BattlestarUserState(),
			};

			DateTimeOffset now = _clock.UtcNow;

			// Add information to request about when the user last launched the client.
			DateTimeOffset lastClientLaunch = DateTimeOffset.FromUnixTimeMilliseconds(_clientStateModule
				.ObservableClientModuleState.GetCurrentState().LastClientLaunchTimestampMs);
			// A stored timestamp of 0 is treated as never launched, so the field is left unset
			// instead of sending a decades-long duration.
			if (lastClientLaunch != DateTimeOffset.FromUnixTimeMilliseconds(0)) {
				TimeSpan timeSinceLastClientLaunch = now - lastClientLaunch;
				request.ClientState.TimeSinceLastClientLaunch = Google.Protobuf.WellKnownTypes.Duration.FromTimeSpan(timeSinceLastClientLaunch);
			}

			// Add information to request about the last time the user launched a game.
			_appLibraryModule.ObservableAppLibraryModuleState.TryGetCurrentState(out AppLibraryModuleState state);
			long? lastAppLibraryLaunch = state?.UserActivity?.LastGameLaunchTimestampMs;
			if (lastAppLibraryLaunch != null) {
				TimeSpan timeSinceLastAppLibraryLaunch = now - DateTimeOffset.FromUnixTimeMilliseconds(lastAppLibraryLaunch.Value);
				request.ClientState.TimeSinceLastGameLaunch = Google.Protobuf.WellKnownTypes.Duration.FromTimeSpan(timeSinceLastAppLibraryLaunch);
			}

			// Add information to request about which notification categories are enabled.
			PersistentToastNotificationState persistentState = _toastNotificationStateController.ObservableState.GetCurrentState();
			if (persistentState.NotificationSettingsState != null) {
				// Only categories with at least one Enabled setting are sent, and each category is
				// listed once even if several settings share it.
				request.UserState.EnabledNotificationCategory.AddRange(
					persistentState.NotificationSettingsState.NotificationSettings
						.Where(setting => setting.SettingState == NotificationSettingState.Enabled)
						.Select(setting => setting.Category).Distinct());
			} else {
				_log.Warn($"NotificationSettingsState is null.");
			}

			
			return request;
		}

		/// <summary>
		/// Tries to cache an image from a notification that is downloaded from a url. If it succeeds, it returns the image
		/// path url. Otherwise returns <c>null</c>.
		/// </summary>
		private async Task<Uri> TryCacheNotificationImageAsync(
			Notification notification,
			CancellationToken cancellationToken) {
			if (notification.Message?.Image?.Url == null) {
				return null;
			}

			string notificationDataDir = Path.Combine(_battlestarEnvironment.LocalAppDataDir, NotificationImageFolderName);
			// The path depends only on the notification id, so repeated attempts for the same
			// notification target the same file.
			string imageFilePath = Path.Combine(notificationDataDir, GetImageFilePath(notification.Id.Id));

			// Check existing directory
			try {
				if (!_ioOperations.DirectoryExists(notificationDataDir)) {
					_ioOperations.CreateDirectory(notificationDataDir);
				}
			} catch (Exception e) {
				_log.Error($"Failed to create image cache directory {e}");
				return null;
			}

			// Remove image file if it already exits, since if we can't remove it, we would break anyway later
			try {
				// Deleting first ensures the new download replaces any earlier copy. If deletion
				// fails, the method still continues, and the later file creation may then fail and
				// be caught.
				if (_ioOperations.FileExists(imageFilePath)) {
					_ioOperations.DeleteFile(imageFilePath);
				}
			} catch (Exception e) {
				_log.Warn($"Failed to remove image file name with same name {e}");
			}

			// Remove old images from cache, this could fail, but we can continue anyway
			try {
				// Pruning runs after the same-id file is removed, so only other files are judged
				// by age here.
				PruneOldImages(notificationDataDir);
			} catch (Exception e) {
				_log.Warn($"Failed to prune images {e}");
			}
			
			// Download
			byte[] toastImageBytes;
			try {
				// The whole response body is read into memory before anything is written to disk.
				toastImageBytes = await _httpRequestManager
					.SendGetAsync(notification.Message.Image.Url, response => response.Content.ReadAsByteArrayAsync(), cancellationToken);
			} catch (Exception e) {
				_log.Error($"Failed to download image {e}");
				return null;
			}

			// Write
			try {
				using Stream fileStream = _ioOperations.CreateFile(imageFilePath);
				await fileStream.WriteAsync(toastImageBytes, 0, toastImageBytes.Length, cancellationToken);

				// The absolute file path becomes a file URI that the toast converter uses for the
				// image.
				return new Uri(imageFilePath);
			} catch (Exception e) {
				_log.Error($"Failed to cache notification image {e}");
			}

			return null;
		}

		private static string GetImageFilePath(string notificationId) {
			// Hashing the id gives a fixed-length file name that does not depend on the characters
			// in the id.
			return HashUtil.Sha256Base32(notificationId, NotificationImageFileNameLength) + ".png";
		}

		private void PruneOldImages(string directory) {
			DateTimeOffset now = _clock.UtcNow;
			// Note that this must be evaluated early due to filesystem changes later
			foreach (string file in _ioOperations.EnumerateFiles(directory).Where(f =>
				now - _ioOperations.GetFileCreationTimeUtc(f) > _maxImageCacheAge).ToList()) {
				try {
					// Each delete is guarded separately, so one locked or missing file does not
					// stop the rest from being pruned.
					_ioOperations.DeleteFile(file);
				} catch {
					_log.Warn($"Failed to delete notification image: {file}");
				}
			}
		}
	}
}
