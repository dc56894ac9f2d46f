namespace Google.Hpe.Service.ToastNotifications;

using System;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Instances;

/// <summary>
/// Helper to retrieve the instance ID and the name of the app to use in a toast attribution.
/// </summary>
public interface INotificationAttributionHelper
{
    /// <summary>
    /// Retrieves the instance ID and attribution text for an android app.
    /// </summary>
    /// <param name="androidAppLibraryId">An android app to retrieve data for.</param>
    /// <returns>A tuple containing an instance ID and attribution to use.</returns>
    /// <exception cref="ArgumentException">Thrown if any of the parameters are null, or if
    /// data could not be extracted from the parameters.</exception>
    (InstanceId InstanceId, string AttributionText) GetInstanceIdAndAttributionText(
        AppLibraryId androidAppLibraryId);

    /// <summary>
    /// Retrieves the attribution text to use in toast notifications for a PC game.
    /// </summary>
    /// <param name="instanceId">The instance ID of the game to use.</param>
    /// <returns>The attribution text.</returns>
    string GetAttributionTextForInstance(InstanceId instanceId);
}
