namespace Google.Hpe.Service.ToastNotifications;

using Google.Play.Games.Observables;

/// <summary>
/// Interface for the module which wires up centralized toast activation handling.
/// </summary>
public interface IToastActivationModule
{
    /// <summary>
    /// Gets an observable of the current state of the service.
    /// </summary>
    IStateObservable<ToastActivationModuleState> ObservableToastActivationModuleState { get; }

    /// <summary>
    /// Initializes the module.
    /// </summary>
    void Initialize();
}
