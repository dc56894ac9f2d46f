using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// This class is a command handler for handling the toast activations.
    /// On the first launch args it initializes the toast activation module, which handles
    /// the notification clicks.
    /// </summary>
    public sealed class ToastActivationCommandHandler : CommandHandler
    {
        private readonly IToastActivationModule _toastActivationModule;
        private AtomicBoolean _seenFirstLaunchArgs;

        public ToastActivationCommandHandler(IToastActivationModule toastActivationModule)
            : base(CommandPrecedence.Normal)
        {
            _toastActivationModule = Require.NotNull(toastActivationModule);
        }

        /// <summary>
        /// This method is the trigger point for handling the toast activation command.
        /// If the first time seen, it initializes the toast activation module and checks if the current process was toast activated.
        /// If the current process was toast activated, it returns a handled launch args part indicating that a toast activation has been handled.
        /// </summary>
        public override HandledLaunchArgsParts HandleCommand(
            LaunchArgs launchArgs, HandledLaunchArgsParts handledParts, IStageManager stageManager)
        {
            // GetAndSet returns the previous value, so only the first call ever gets past this
            // check; later launch args never re-initialize the module or report a toast activation
            // again.
            if (_seenFirstLaunchArgs.GetAndSet(true))
            {
                return HandledLaunchArgsParts.None;
            }

            // Initialize runs before the activation check so the click handler is subscribed even
            // when this process was started normally and a toast is clicked later.
            _toastActivationModule.Initialize();

            if (!ToastNotificationManagerCompat.WasCurrentProcessToastActivated())
            {
                return HandledLaunchArgsParts.None;
            }

            // Miscellaneous marks the launch as consumed by a toast click, so the launch arguments
            // are not treated as unhandled.
            return HandledLaunchArgsParts.Miscellaneous;
        }
    }
}
