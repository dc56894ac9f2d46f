using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Accounts;

/// <summary>
/// One signed-in account, for the lifetime of its scope: its onboarding and authentication state,
/// its access token, re-authentication and removal.
/// </summary>
public interface IAccountController
{
    /// <summary>
    /// Raised synchronously when <see cref="Remove"/> is called.
    /// </summary>
    event EventHandler<AccountRemovingEventArgs> AccountRemoving;

    string Email { get; }

    IRecorderLogger RecorderLogger { get; }

    bool IsOnboarded { get; }

    bool IsAuthenticated { get; }

    /// <summary>
    /// The access token, as it changes; "" while there is none.
    /// </summary>
    IAsyncObservable<string> ObservableAccessToken { get; }

    /// <summary>
    /// This account, in the scope of the account's lifetime.
    /// </summary>
    Scoped<IAccountController> GetEnclosingAccountScope();

    /// <summary>
    /// The scope in which the account is authenticated and onboarded.
    /// </summary>
    Scoped<IAuthenticatedAccountController> GetAuthenticatedScope();

    /// <summary>
    /// Waits until the next authenticated scope is available.
    /// </summary>
    Task WaitForNextAuthenticatedScopeAsync(CancellationToken ct);

    /// <summary>
    /// Opens the browser sign-in for this account again and returns the scope that becomes
    /// authenticated once it completes.
    /// </summary>
    Scoped<IAuthenticatedAccountController> StartReauthFlow(out Uri browserSignInUri);

    /// <summary>
    /// Gives up a pending re-authentication, so the next unauthenticated account can go ahead.
    /// </summary>
    void CancelReauthFlow();

    void SetAsForeground();

    void SetOnboarded();

    void ResetAndFetchNewAccessToken();

    /// <summary>
    /// The access token, not tied to the lifetime of the account.
    /// </summary>
    IStateObservable<string> PreviewAccessToken();

    /// <summary>
    /// Signs the account out: removes it and revokes its refresh token.
    /// </summary>
    void Remove(SignOutReason signOutReason);

    Task SilentlyRevokeRefreshTokenAsync();

    void SilentlyRevokeAccessToken();
}
