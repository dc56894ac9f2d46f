namespace Google.Hpe.Service.ToastNotifications;

using Google.Hpe.Service.V1;
using Google.Play.Games.Service.Emulator.API;

/// <summary>
/// Internal Interface for testing locked down methods on the PlayProtectScanNotifaction service.
/// </summary>
internal interface IPlayProtectScanNotificationTestInterface
{
    /// <summary>
    /// Called when play protect scan results have been received
    /// </summary>
    /// <param name="sender">The object that invoked this call.</param>
    /// <param name="args">The paramters passed by the sender.</param>
    void OnPlayProtectScanResultReceived(
        object? sender,
        AndroidUserEventArgs<PlayProtectScanResult> args);
}
