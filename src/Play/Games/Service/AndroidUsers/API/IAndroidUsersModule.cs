using Google.Hpe.Scoping;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.AndroidUsers.API;

/// <summary>
/// The Android users of the service: created for accounts, restored from disk, and removed from the
/// emulator once no account links them.
/// </summary>
public interface IAndroidUsersModule
{
    IStateObservable<AndroidUsersState> ObservableAndroidUsersState { get; }

    /// <summary>
    /// The controller of the Android user with the given token; an invalidated scope when there is
    /// none.
    /// </summary>
    Scoped<IAndroidUserController> GetAndroidUserController(AndroidUserToken token);

    /// <summary>
    /// Ends the restoration: removes from the emulator the Android users that were not recreated.
    /// Called once, after every restored user was recreated.
    /// </summary>
    void CleanUpUnlinkedAndroidUsers();

    /// <summary>
    /// Forgets every Android user and ends the restoration.
    /// </summary>
    void Reset();

    /// <summary>
    /// The token of the Android user with the given id; the empty token when there is none.
    /// </summary>
    AndroidUserToken FindAndroidUserTokenById(AndroidUserId androidUserId);
}
