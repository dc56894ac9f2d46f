namespace Google.Hpe.Service.ToastNotifications;

using Google.Hpe.Scoping;
using Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// The event to handle toast activation
/// </summary>
/// <param name="args">The arguments passed from toast</param>
/// <returns>true if handled, false otherwise</returns>
public delegate bool ToastActivationHandler(ToastArguments args);

/// <summary>
/// A handle for toast notification activation.
/// </summary>
public interface IToastActivationHandler : IScopeHosted, IScopeHost
{
    /// <summary>
    /// Handler for toast activation from toast notification.
    /// </summary>
    /// <param name="args">The arguments passed from toast</param>
    /// <returns>True if the event was handled, otherwise false.</returns>
    bool HandleToastActivation(ToastArguments args);
}
