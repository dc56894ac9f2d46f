namespace Google.Hpe.Service.TrayIcon;

using System.Threading.Tasks;
using Google.Hpe.Service.Launch;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;

/// <summary>
/// Interface for the module that manages the tray icon.
/// </summary>
public interface ITrayIconModule : IEagerService<Visible>
{
    /// <summary>
    /// Gets an observable of the tray icon module state.
    /// </summary>
    IStateObservable<TrayIconModuleState> ObservableTrayIconModuleState { get; }

    /// <summary>
    /// Initializes and displays tray icon.
    /// </summary>
    void ShowTrayIcon();

    /// <summary>
    /// Executes the appropriate behavior for the tray icon based on the menu item.
    /// </summary>
    Task ExecuteAsync(TrayIconMenuItem menuItem);
}
