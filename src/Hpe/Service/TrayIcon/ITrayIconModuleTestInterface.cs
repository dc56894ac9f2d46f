namespace Google.Hpe.Service.TrayIcon;

using System.Collections.Generic;
using Google.Hpe.Service.AppSession;

/// <summary>
/// Test interface that allows the ProteanTrayIconModule unit test to access ProteanTrayIconModule properties targeted for testing.
/// </summary>
internal interface ITrayIconModuleTestInterface : ITrayIconModuleBaseTestInterface
{
    /// <summary>
    /// Gets the access to the synchronized list of all app session states.
    /// </summary>
    List<AppSessionState> AppSessions { get; }
}
