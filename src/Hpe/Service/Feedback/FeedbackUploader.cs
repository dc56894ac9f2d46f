/*
 * Sends a feedback request through the gateway client, authenticated as the foreground account
 * when possible and anonymously otherwise. UploadFeedbackAsync reads the current accounts state,
 * resolves the account scope for the foreground email, then gets that account's authenticated
 * scope. If the account scope is not valid, or the authenticated scope is not active, it falls
 * back to UploadAnonymousFeedbackAsync. A ScopeInvalidatedException anywhere in that sequence also
 * falls back to anonymous upload, while any other exception yields false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Feedback;
using Google.Play.Games.Gateway;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Observables;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Feedback
{
    public class FeedbackUploader : ScopeHosted, IFeedbackUploader
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly IAccountsModule _accountsModule;

        public FeedbackUploader(IGatewayClientModule gatewayClientModule, IAccountsModule accountsModule)
        {
            _gatewayClientModule = Require.NotNull(gatewayClientModule, nameof(gatewayClientModule));
            _accountsModule = Require.NotNull(accountsModule, nameof(accountsModule));
        }

        public async Task<bool> UploadFeedbackAsync(UploadFeedbackRequest request)
        {
            try
            {
                var accountsState = await _accountsModule.AccountsState.GetCurrentStateAsync(HostInvalidationToken);
                var foregroundAccountEmail = accountsState.ForegroundAccountEmail;
                var accountScoped = _accountsModule.GetAccountScope(foregroundAccountEmail);
                // When no usable scope exists for the foreground email, the feedback is still
                // sent, only without the account.
                if (!accountScoped.IsValid)
                {
                    _log.Warn("Attempt to submit authenticated feedback but the account is missing.", "Submitting anonymous feedback.");
                    return await UploadAnonymousFeedbackAsync(request);
                }

                // The account controller is reached only through the active scope, and the
                // authenticated scope it returns is checked for activity before use.
                var authScoped = await WhenActive(accountScoped)
                    .BlockingReturn(accountController => accountController.GetAuthenticatedScope());
                if (!authScoped.IsActive)
                {
                    _log.Warn("Attempt to submit authenticated feedback but the account is missing.", "Submitting anonymous feedback");
                    return await UploadAnonymousFeedbackAsync(request);
                }

                _log.Info($"Sending authenticated feedback for account {foregroundAccountEmail:PII}");
                // The gateway's boolean result becomes this method's result, with the
                // authenticated controller handed to the gateway call.
                return await WhenActive(authScoped).AsyncReturn((authController, _) =>
                    _gatewayClientModule.UploadFeedbackAsync(request,
                        authController, HostInvalidationToken));
            }
            catch (ScopeInvalidatedException ex)
            {
                // Invalidation is not treated as failure: the same request is resent through the
                // anonymous path.
                _log.Warn($"The account has been invalidated while submitting feedback: {ex}.", "Submitting anonymous feedback.");
                return await UploadAnonymousFeedbackAsync(request);
            }
            catch (Exception ex)
            {
                // Any other error, including one thrown by the authenticated gateway call, ends
                // with false and no anonymous retry.
                _log.Error($"Error while submitting feedback: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Exceptions from the gateway call are logged and turned into false, so the fallback calls
        /// inside the catch block above need no handling of their own.
        /// </summary>
        private async Task<bool> UploadAnonymousFeedbackAsync(UploadFeedbackRequest request)
        {
            try
            {
                return await _gatewayClientModule.UploadAnonymousFeedbackAsync(request, HostInvalidationToken);
            }
            catch (Exception ex)
            {
                _log.Error($"Error submitting anonymous feedback {ex}");
            }

            // Reached only when the gateway call threw.
            return false;
        }
    }
}
