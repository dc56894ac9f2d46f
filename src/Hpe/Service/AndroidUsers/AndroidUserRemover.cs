/*
 * Removes one Android user from the emulator and confirms it in two steps: a matching
 * removal-result event must report success, and the user must then be absent from the observed
 * emulator state. The public method builds a fresh Remover for each call, so every removal has its
 * own completion source and event subscription. The Remover subscribes to the result event before
 * sending the request and unsubscribes on every exit path. Send failures, non-success results,
 * cancellation and exceptions all become a false return.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Google.Hpe.Service.Emulator;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;

namespace Google.Hpe.Service.AndroidUsers
{
    internal class AndroidUserRemover : IAndroidUserRemover
    {
        public AndroidUserRemover(IEmulatorModule emulatorModule)
        {
            _emulatorModule = Require.NotNull(emulatorModule);
        }

        public Task<bool> RemoveAndroidUserAsync(int userId,
            IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController,
            CancellationToken cancellationToken)
        {
            // A new Remover per call is needed because its completion source can be completed only
            // once and its handler filters on a single user id.
            var remover = new Remover(userId, _emulatorModule, emulatorAndroidUserRequestsController, cancellationToken);
            return remover.RemoveAsync();
        }

        private class Remover
        {
            public Remover(int userId, IEmulatorModule emulatorModule,
                IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController,
                CancellationToken cancellationToken)
            {
                _userId = userId;
                _emulatorModule = emulatorModule;
                _emulatorAndroidUserRequestsController = emulatorAndroidUserRequestsController;
                _cancellationToken = cancellationToken;
            }

            /// <summary>
            /// Starts Android user removal in Play Games on PC Service and waits for confirmation of removal,
            /// or time-out.
            /// Cancel via provided cancelation token.
            /// </summary>
            public async Task<bool> RemoveAsync()
            {
                _log.Info($"[{_userId}]: Started.");

                try
                {
                    // Subscribing before the request is sent means a result that arrives right
                    // after sending is not missed.
                    _emulatorModule.RemoveAndroidUserResultReceived += HandleRemoveAndroidUserResultReceived;

                    // When sending reports false, no result event is expected, so the method
                    // returns at once instead of waiting.
                    if (!(await SendRequestToEmulatorAsync(_emulatorAndroidUserRequestsController)))
                    {
                        _log.Error($"[{_userId}]: Failed sending a request.");
                        return false;
                    }

                    // Suspends until the handler below sets a result for this user; a null result
                    // or any value other than Success counts as failure.
                    RemoveAndroidUserResult result = await _waitForResponseTask.WaitAsOwnerAsync(_cancellationToken);
                    if (result == null || result.Result != RemoveAndroidUserResult.Types.Result.Success)
                    {
                        _log.Error($"[{_userId}]: Failed.");
                        return false;
                    }

                    // An emulator Success alone does not end the removal; the method also waits
                    // until the observed state no longer lists the user.
                    await WaitForAndroidUserRemovedFromEmulatorStateAsync(_userId, _cancellationToken);

                    _log.Info($"[{_userId}]: Finished");
                    return true;
                }
                catch (OperationCanceledException)
                {
                    _log.Warn($"[{_userId}]: Canceled");
                    return false;
                }
                catch (Exception ex)
                {
                    _log.Error($"[{_userId}]: Failed with exception: {ex}.");
                    return false;
                }
                finally
                {
                    // Runs on success, failure and exception alike, so the emulator module holds
                    // no reference to this handler afterwards.
                    _emulatorModule.RemoveAndroidUserResultReceived -= HandleRemoveAndroidUserResultReceived;
                }
            }

            private Task<bool> SendRequestToEmulatorAsync(IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController)
            {
                var request = new RemoveAndroidUserRequest()
                {
                    UserId = new AndroidUserId()
                    {
                        Id = _userId,
                    },
                };

                return emulatorAndroidUserRequestsController.RemoveAndroidUserAsync(request);
            }

            private void HandleRemoveAndroidUserResultReceived(object sender,
                AndroidUserEventArgs<RemoveAndroidUserResult> e)
            {
                // A missing user id gives null, which never equals an int, so results without an
                // id or for other users are ignored.
                int? userId = e.Data.UserId?.Id;
                if (userId == _userId)
                {
                    // TrySetResult makes a repeated result for the same user a no-op instead of an
                    // exception.
                    _waitForResponseTask.TrySetResult(e.Data);
                }
            }

            private Task WaitForAndroidUserRemovedFromEmulatorStateAsync(int androidUserId, CancellationToken cancellationToken)
            {
                // A missing PcsState or user list yields null, which is not true, so waiting
                // continues; an empty list satisfies All, so zero users counts as removed.
                return _emulatorModule.ObservableEmulatorState.WaitUntil(state =>
                    state.PcsState?.AndroidUsers?.AndroidUsers_.All(x => x.UserId?.Id != androidUserId) == true,
                    cancellationToken);
            }

            private readonly int _userId;
            private readonly IEmulatorModule _emulatorModule;
            private readonly IEmulatorAndroidUserRequestsController _emulatorAndroidUserRequestsController;
            private readonly CancellationToken _cancellationToken;
            /// <summary>
            /// Set by the event handler and awaited by RemoveAsync, linking the event callback to
            /// the async flow.
            /// </summary>
            private readonly TaskCompletionSource<RemoveAndroidUserResult> _waitForResponseTask =
                new TaskCompletionSource<RemoveAndroidUserResult>();
        }

        private readonly IEmulatorModule _emulatorModule;

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
