namespace Google.Hpe.Service.UserSettings;

using Google.Hpe.Shared.V1;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;

/// <summary>
/// Represents the UserSettings Module for the game service
/// </summary>
public interface IUserSettingsModule
{
    /// <summary>
    /// An observable of the user setting state.
    /// </summary>
    IAsyncObservable<UserSettingsState> ObservableSettingsState { get; }

    /// <summary>
    /// Service which hosts the controller to evaluate setting requests
    /// </summary>
    Scoped<IUserSettingsController> Controller { get; }
}
