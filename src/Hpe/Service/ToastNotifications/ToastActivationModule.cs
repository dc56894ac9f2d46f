using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Microsoft.Toolkit.Uwp.Notifications;
using NotificationCategory = Google.Hpe.Shared.V1.NotificationCategory;
using NotificationMenuActionType = Google.Hpe.Service.ToastNotifications.Toast.Types.NotificationMenuActionType;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// This class implements the logic for handling toast activation.
    /// It manages the lifecycle of the toast activation handler, including subscribing to the ToastActivated event in the Initialize method.
    /// When a toast is activated, it dispatches the handling logic to the application stage.
    /// The HandleToastActivation method then updates the module state with the latest activation timestamp and determines
    /// how to handle the specific toast type by invoking the appropriate handler (default or typed handler) based on the activation arguments.
    /// If no handler is found, it logs a warning.
    /// </summary>
    public class ToastActivationModule : Module<Runnable, GooglePlayGames>, IToastActivationModule
    {
        private readonly IToastNotificationService _toastNotificationService;
        private readonly IClock _clock;
        private readonly IStageManager _stageManager;
        private readonly IDefaultToastActivationHandler _defaultHandler;
        private readonly IDictionary<ToastNotificationType,
            ITypedToastActivationHandler> _handlers;

        private readonly MutableProtoObservable<ToastActivationModuleState> _state;
        public IStateObservable<ToastActivationModuleState>
            ObservableToastActivationModuleState => _state.AsStateObservable;
        private static readonly Logger _log = Logger.ForEnclosingType();
        public ToastActivationModule(IToastNotificationService toastNotificationService,
            IClock clock,
            IStageManager stageManager,
            IDefaultToastActivationHandler defaultToastActivationHandler,
            IEnumerable<ITypedToastActivationHandler> toastActivationHandlers)
        {
            _toastNotificationService = Require.NotNull(toastNotificationService);
            _clock = Require.NotNull(clock);
            _stageManager = Require.NotNull(stageManager);
            // The default handler is hosted without a null check; HandleToastActivation still
            // guards one of its two uses against null.
            _defaultHandler = Host(defaultToastActivationHandler);
            // ToDictionary throws on a duplicate ToastNotificationType, so each type may have at
            // most one typed handler.
            _handlers = Require.NotNull(toastActivationHandlers).ToDictionary(
                h => h.ToastNotificationType,
                Host);
            _state = new MutableProtoObservable<ToastActivationModuleState>(
                new ToastActivationModuleState());
        }

        /// <summary>
        /// Initializes the Toast Notification Activation module.
        /// This method sets up the module to listen for toast notification
        /// activations and handles them accordingly.
        /// </summary>
        public void Initialize()
        {
            // The subscription lives only while the module is active; cancelling ct ends the
            // infinite delay and the finally block unsubscribes, so no stale handler stays
            // attached.
            WhenActive()
                .AsyncCall(async ct =>
                {
                    _toastNotificationService.ToastActivated += HandleToastActivation;
                    try
                    {
                        await Task.Delay(Timeout.InfiniteTimeSpan, ct);
                    }
                    finally
                    {
                        _toastNotificationService.ToastActivated -= HandleToastActivation;
                    }
                });
        }

        private void HandleToastActivation(object sender, ToastArguments args)
        {

            // The event can arrive on a notification callback thread; the actual handling is moved
            // onto the stage manager rather than run here.
            _stageManager.Dispatch(HandleToastActivation, args);
        }

        private void HandleToastActivation(ToastArguments args)
        {
            // The timestamp is recorded before any handler runs, so it changes even when no
            // handler accepts the click or a handler throws.
            _stageManager.EnsureVisible();

            using (_state.Mutate(out var state))
            {
                state.LastToastActivationTimestamp = _clock.Now;
            }

            try
            {
                var handled = false;

                // A missing or unparsable "type" leaves ntype at its default, and isTyped false
                // skips the typed lookup.
                bool isTyped = args.TryGetValue("type", out ToastNotificationType ntype);
                if (!args.TryGetValue(
                        "category", out NotificationCategory nCategory))
                {
                    nCategory = NotificationCategory.Other;
                }

                _log.Info($"Handling notification with category {nCategory}");

                // A RemindMeLater menu click goes to the default handler first, ahead of any typed
                // handler for the same notification.
                if (args.TryGetValue("menuAction",
                        out NotificationMenuActionType nmaType) && nmaType == NotificationMenuActionType.RemindMeLater)
                {
                    handled = _defaultHandler.HandleToastActivation(args);
                }

                // If the default handler returns false for RemindMeLater, the typed handler and
                // then the default handler get another chance, so the default handler may be
                // called twice.
                if (!handled && isTyped && _handlers.TryGetValue(ntype, out var handler))
                {
                    handled = handler.HandleToastActivation(args);
                }

                if (!handled && _defaultHandler != null)
                {
                    handled = _defaultHandler.HandleToastActivation(args);
                }

                if (!handled)
                {
                    // ntype is the default value when "type" was absent, so this message does not
                    // tell missing and unhandled types apart.
                    _log.Warn($"No handler for toast notification type {ntype}");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to handle toast activation {ex:full}");
                return;
            }
        }
    }
}
