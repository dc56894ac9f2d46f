namespace Google.Hpe.Service.TrayIcon;

using System.Threading.Tasks;
using Google.Hpe.Service.Launch;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;

/// <summary>
/// Test interface that allows the base TrayIconModule unit test to access TrayIconModule properties targeted for testing.
/// </summary>
internal interface ITrayIconModuleBaseTestInterface : ITrayIconModule
{
    /// <summary>
    /// Gets mutable state observable
    /// </summary>
    internal MutableProtoObservable<TrayIconModuleState> MutableTrayIconModuleState { get; }

    /// <summary>
    /// Gets ShowTrayIconTask
    /// </summary>
    Task ShowTrayIconTask { get; }

    /// <summary>
    /// Gets the mouse input mode for the tray icon
    /// </summary>
    internal App.Types.MouseInputMode MouseInputMode { get; }
}
