/*
 * Keeps the identity module's default account in step with whichever instance is in the
 * foreground. StartMonitoring launches a background loop that, once the host scope is active,
 * reacts to each change of the instances state's ForegroundInstanceId. Each change cancels the
 * attempt started for the previous foreground instance and, for a non-null id, starts a new one.
 * An attempt waits for the instances controller, the identity controller, the instance scope and
 * the instance's authenticated account scope to be active, waits for an account id, then passes
 * that id to SetDefaultAccountAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Identity.Api;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Monitor which watches for foreground instance changes in the instances manager and
    /// sets the default account in External Accounts Android service when the foreground instance
    /// changes.
    /// </summary>
    public class ForegroundInstanceMonitor : ScopeHosted
    {
        /// <summary>
        /// Takes the identity module once, while the instances module is passed on each Create
        /// call.
        /// </summary>
        public class Factory
        {
            private readonly IIdentityModule _identityModule;

            public Factory(IIdentityModule identityModule)
            {
                _identityModule = identityModule;
            }

            public ForegroundInstanceMonitor Create(IInstancesModule instancesModule)
            {
                return new ForegroundInstanceMonitor(_identityModule, instancesModule);
            }
        }

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IInstancesModule _instancesModule;
        private readonly IIdentityModule _identityModule;

        [AutoFactory]
        public ForegroundInstanceMonitor(
            [Injected] IIdentityModule identityModule,
            IInstancesModule instancesModule)
        {
            // Only the identity module is null-checked; instancesModule is stored as given and is
            // first used when the observation loop runs.
            _identityModule = Require.NotNull(identityModule);
            _instancesModule = instancesModule;
        }

        public void StartMonitoring()
        {
            // The returned task is not awaited, so this returns at once; the loop catches and logs
            // its own exceptions.
            ObserveForegroundInstanceChangesAsync();
        }

        private async Task ObserveForegroundInstanceChangesAsync()
        {
            try
            {
                await HostScope.WaitForActivationAsync();

                // Holds the source for the attempt that belongs to the current foreground
                // instance; it is replaced on every change.
                var cts = new AtomicReference<CancellationTokenSource>();

                await foreach (var (_, foregroundInstanceId) in
                    _instancesModule.ObservableState.AllChangesOfAsync(
                        instancesState => instancesState.ForegroundInstanceId,
                        HostInvalidationToken))
                {
                    // Swaps in a fresh source and cancels the previous one, so an attempt still
                    // waiting for an older foreground instance stops instead of setting a stale
                    // default account. For example, switching A to B to null cancels A's attempt
                    // at the switch to B and B's attempt at the switch to null.
                    cts.GetAndSet(new CancellationTokenSource())?.Cancel();
                    // A null id means there is no foreground instance, so the previous attempt is
                    // cancelled and nothing new starts.
                    if (foregroundInstanceId != null)
                    {
                        // Not awaited, so the loop keeps receiving changes while this attempt
                        // waits; the token read here belongs to the source that was just swapped
                        // in.
                        SetIdentityDefaultAccountAsync(foregroundInstanceId, cts.Value.Token);
                    }
                }
            }
            catch (OperationCanceledException) when (HostScope.IsInvalidated)
            {
                // Cancellation on the host task due to invalidation is expected and can be ignored.
            }
            catch (Exception ex)
            {
                // Any other failure, including a cancellation while the host scope is still valid,
                // ends the loop and is only logged.
                _log.Error($"Error observing the foreground instance {ex:full}");
            }
        }

        /// <summary>
        /// Sets the specified instance as the default account in the External Accounts service.
        /// Only Android accounts can be set as the default account.
        /// Waits until the instance is active before setting it as the default account.
        /// Waits for the instance's Google account to have an Id before setting it as the default
        /// account. This is ok since this method is not blocking anything.
        /// </summary>
        private async Task SetIdentityDefaultAccountAsync(
            InstanceId instanceId,
            CancellationToken cancellationToken)
        {
            _log.Debug(
                $"Setting external account manager default account to match instance {instanceId}");
            // Waits until the instances controller is active, then looks up this instance's scope.
            var instanceScope = await WhenActive(_instancesModule.Controller)
                .BlockingReturn((instancesController) => instancesController.GetInstanceScope(instanceId));
            await WhenActive(_identityModule.IdentityController, instanceScope)
                .AsyncCall(async (identityController, instanceController, identityAndInstanceToken) =>
                {
                    try
                    {
                        // Cancels the work when the foreground changes again or when the identity
                        // controller or instance scope goes inactive.
                        using var foregroundInstanceCancellationToken =
                            LinkedCancellationToken.Create(
                                cancellationToken,
                                identityAndInstanceToken);
                        var accountId = await WhenActive(instanceController.AccountController
                            .GetAuthenticatedScope()).AsyncReturn(
                                async (authenticatedAccountController, accountInvalidationToken) =>
                                {
                                    // Adds the authenticated account scope's invalidation to the
                                    // tokens that stop the wait.
                                    using var accountIdCancellationToken =
                                        LinkedCancellationToken.Create(
                                            foregroundInstanceCancellationToken,
                                            accountInvalidationToken);
                                    try
                                    {
                                        return await authenticatedAccountController.AccountId
                                            .WaitAsync(accountIdCancellationToken);
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        // A cancelled wait yields an empty id, which the check
                                        // below treats as nothing to set.
                                        return "";
                                    }
                                });
                        if (!string.IsNullOrEmpty(accountId))
                        {
                            // Passes only the foreground-change token, not the linked ones, so
                            // once an id is found, only a later foreground change cancels this
                            // call.
                            await identityController.SetDefaultAccountAsync(
                                accountId,
                                cancellationToken);
                            _log.Debug(
                                $"Default account set to match instance {instanceId} in" +
                                $" external accounts",
                                $"manager");
                        }
                    }
                    catch (OperationCanceledException e)
                    {
                        // Cancellation that escapes the inner wait, such as from the
                        // default-account call, is expected here and only logged at debug level.
                        _log.Debug(
                            $"Canceled attempt of trying to set instance {instanceId} as" +
                            $" the default account",
                            $"in the external accounts manager: {e}");
                    }
                    catch (IdentityException e)
                    {
                        // Identity failures are logged as warnings, and the attempt is not
                        // retried.
                        _log.Warn(
                            $"Error when trying to set instance {instanceId} as the default" +
                            $" account in the",
                            $"external accounts manager: {e}");
                    }
                    catch (Exception e)
                    {
                        _log.Warn(
                            $"Unknown error when attempting to set instance {instanceId} as" +
                            $" the default",
                            $"account in the external accounts manager {e}");
                    }
                });
        }
    }
}
