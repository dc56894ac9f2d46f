namespace Google.Hpe.Service.ToastNotifications;

/// <summary>
/// The handler of last resort: takes every toast activation that no other handler claimed.
/// </summary>
public interface IDefaultToastActivationHandler : IToastActivationHandler
{
}
