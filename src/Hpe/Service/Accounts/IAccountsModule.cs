using System;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Accounts;

/// <summary>
/// The signed-in accounts of the service: their published state, the scope of each account, and
/// the browser flow that adds a new one.
/// </summary>
public interface IAccountsModule
{
    /// <summary>
    /// Raised with the email of an account once it has been removed from the published state.
    /// </summary>
    event EventHandler<string>? AccountRemoved;

    /// <summary>
    /// The accounts and the foreground account, as observers see them.
    /// </summary>
    IAsyncObservable<AccountsState> AccountsState { get; }

    /// <summary>
    /// The scope of the account with the given email; an invalidated scope when there is none.
    /// </summary>
    Scoped<IAccountController> GetAccountScope(string email);

    /// <summary>
    /// Starts the browser sign-in of a new account and returns its pending scope.
    /// </summary>
    Scoped<IAccountController> StartAddAccountFlow(out Uri browserSignInUri);

    /// <summary>
    /// Like <see cref="StartAddAccountFlow"/>, but the scope resolves to the already-registered
    /// account when the user signs in with one again.
    /// </summary>
    Scoped<IAccountController> StartAddAccountFlowV2(out Uri browserSignInUri);

    /// <summary>
    /// Cancels the pending add-account flow, if any.
    /// </summary>
    void CancelAddAccountFlow();
}
