namespace Google.Hpe.Service.ToastNotifications;

using System.Threading.Tasks;
using Google.Hpe.Scoping;

/// <summary>
/// An interface for the toast notification state module
/// </summary>
[ModuleInterface]
internal interface IToastNotificationStateModuleTestInterface : IToastNotificationStateModule, IToastNotificationStateController
{
    /// <summary>
    /// This will process all state changes
    /// </summary>
    Task ProcessAllStateChangesAsync();
}
