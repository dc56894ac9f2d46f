/*
 * Holds one string key and value pair for a toast notification.
 */
namespace Google.Hpe.Service.ToastNotifications
{
    public struct ToastNotificationArgument
    {
        public string Key { get; init; }
        public string Value { get; init; }
    }
}
