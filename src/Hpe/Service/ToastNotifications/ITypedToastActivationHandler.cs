namespace Google.Hpe.Service.ToastNotifications;

/// <summary>
/// A toast activation handler extension with custom notification type.
/// </summary>
public interface ITypedToastActivationHandler : IToastActivationHandler
{
    /// <summary>
    /// Get the toast notification type
    /// </summary>
    ToastNotificationType ToastNotificationType { get; }
}
