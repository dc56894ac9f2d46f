using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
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
    /// A scope for the emulator's system user with no Android user of its own, tied to the given
    /// account when there is one.
    /// </summary>
    Scoped<IAndroidUserController> CreateHeadlessSystemUserScope(IAccountController? accountController = null);

    /// <summary>
    /// Recreates, during the restoration, the scope of an Android user stored on disk; an
    /// invalidated scope when the token is unknown or was recreated already.
    /// </summary>
    Scoped<IAndroidUserController> RecreateAndroidUserScope(AndroidUserToken androidUserToken,
        Scoped<IAccountController> accountScope, string email);

    /// <summary>
    /// Creates an Android user for the account, after the restoration. The token is the new user's
    /// when the scope is valid.
    /// </summary>
    (AndroidUserToken, Scoped<IAndroidUserController>) CreateAndroidUser(
        Scoped<IAccountController> accountScope, string email);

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
