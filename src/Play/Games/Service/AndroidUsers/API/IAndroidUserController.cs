using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.AndroidUsers.API;

/// <summary>
/// One Android user of the service: its token and state, and the scope in which it is ready to take
/// requests.
/// </summary>
public interface IAndroidUserController
{
    AndroidUserToken Token { get; }

    /// <summary>
    /// The email of the account the Android user belongs to.
    /// </summary>
    string Email { get; }

    IStateObservable<AndroidUsersState.Types.AndroidUser> AndroidUserState { get; }

    /// <summary>
    /// This controller, in the scope of the Android user's lifetime.
    /// </summary>
    Scoped<IAndroidUserController> AsScopedController { get; }

    /// <summary>
    /// The account the Android user belongs to.
    /// </summary>
    IAccountController AccountController { get; }

    /// <summary>
    /// The recorder logger of the user's account.
    /// </summary>
    IRecorderLogger RecorderLogger { get; }

    /// <summary>
    /// Waits until the ready scope is available.
    /// </summary>
    Task WaitUntilAndroidUserReadyScopeAvailableAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Asks the emulator to start and returns the scope that becomes active once the user is ready.
    /// </summary>
    Scoped<IAndroidUserReadyController> EnsureAndroidUserReady();

    /// <summary>
    /// The scope that becomes active once the user is ready, without starting the emulator.
    /// </summary>
    Scoped<IAndroidUserReadyController> WhenAndroidUserReady();

    /// <summary>
    /// The ready scope if it is active now; otherwise an invalidated scope.
    /// </summary>
    Scoped<IAndroidUserReadyController> IfAndroidUserReady();

    /// <summary>
    /// Removes the Android user.
    /// </summary>
    void Remove();

    /// <summary>
    /// Resets the purchase authentication settings of the user, once the user is ready.
    /// </summary>
    Task ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request);
}
