using System;
using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Accounts
{
    public partial class AccountScope
    {
        /// <summary>
        /// Opens the browser sign-in for this account (its email pre-filled). A sign-in with the
        /// same email updates the credentials; one with another email is refused and cancels the
        /// re-authentication, as does a timeout.
        /// </summary>
        public Scoped<IAuthenticatedAccountController> StartReauthFlow(out Uri browserSignInUri)
        {
            _log.Info($"Starting re-auth");
            string browserSignInUrl = _loginHandler.BeginOAuthFlow(
                Reauth_SignInFinishingCallback, Reauth_RefreshTokenCallback, CancelReauthFlow, Email);
            browserSignInUri = new Uri(browserSignInUrl);
            return GetAuthenticatedScope();
        }
    }
}
