/*
 * Clears an Android user on the emulator by sending a request and waiting for the emulator
 * module's matching result event. ClearAsync goes through WhenActive on the emulator-ready scope.
 * There it builds a per-call Clearer with a fresh request id plus the scope's controller and
 * token. The Clearer subscribes to result events, sends the request, waits for the result carrying
 * its id, and unsubscribes on every path. Any exception is logged and turned into false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Service.Gateway;
using Google.Hpe.Service.V1;
using Google.Hpe.Scoping;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.AndroidUsers
{
    // Deals with android users.
    internal class AndroidUserClearer: ScopeHosted
    {
        /// <summary>
        /// Static and shared by all instances. Each clear takes the next value, so concurrent
        /// requests get distinct ids to match result events against.
        /// </summary>
        private static Utils.AtomicInteger _nextUserCreationId;

        private readonly IEmulatorModule _emulatorModule;
        private readonly IEmulatorController _emulatorController;

        public AndroidUserClearer(IEmulatorModule emulatorModule, IEmulatorController emulatorController)
        {
            _emulatorModule = emulatorModule;
            _emulatorController = emulatorController;
        }

        public async Task<bool> ClearAsync(int userId)
        {
            _log.Info(FormattableStringFactory.Create("[{0}]: Started.", userId));
            try
            {
                // The lambda receives the scope's controller and cancellation token. A new Clearer
                // is built per call, so its completion source is never reused.
                return await WhenActive(_emulatorController.GetEmulatorReadyScope())
                    .AsyncReturn((emulatorReadyController, cancellationToken) => new Clearer(
                        requestId: _nextUserCreationId.IncrementAndGet(),
                        userId: userId,
                        emulatorModule: _emulatorModule,
                        emulatorReadyController: emulatorReadyController,
                        cancellationToken: cancellationToken).ClearAsync());
            }
            catch (Exception e)
            {
                // Exceptions from the scope, the send or the wait, cancellation included, are
                // logged and reported as false.
                _log.Error(FormattableStringFactory.Create("[{0}]: Failed with exception: {1}.", userId, e));
                return false;
            }
        }

        class Clearer
        {
            private readonly int _userId;
            private readonly int _requestId;
            private readonly IEmulatorModule _emulatorModule;
            private readonly IEmulatorReadyController _emulatorReadyController;
            private readonly CancellationToken _cancellationToken;

            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting ClearAsync continuation off the
            /// thread that raises the result event.
            /// </summary>
            private readonly TaskCompletionSource<ClearAndroidUserResult> _waitForResponseTask
                = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public Clearer(
                int requestId,
                int userId,
                IEmulatorModule emulatorModule,
                IEmulatorReadyController emulatorReadyController,
                CancellationToken cancellationToken)
            {
                _requestId = requestId;
                _userId = userId;
                _emulatorModule = emulatorModule;
                _emulatorReadyController = emulatorReadyController;
                _cancellationToken = cancellationToken;
            }

            public async Task<bool> ClearAsync()
            {
                try
                {
                    // Subscribing before sending means a fast response cannot be raised before the
                    // handler is attached.
                    _emulatorModule.ClearAndroidUserResultReceived +=
                        HandleClearAndroidUserResultReceived;

                    if (!await _emulatorReadyController.ClearAndroidUserAsync(new ClearAndroidUserRequest
                    {
                        RequestId = _requestId,
                        UserId = new AndroidUserId {Id = _userId}
                    }))
                    {
                        _log.Error(FormattableStringFactory.Create("[{0}]: Failed sending a request.", _userId));
                        return false;
                    }

                    // Awaits the completion source with the scope's token; only the handler below
                    // completes it.
                    var result = await _waitForResponseTask.WaitAsOwnerAsync(_cancellationToken);

                    // A response that arrives but reports anything other than Success yields
                    // false.
                    if (result.Result != ClearAndroidUserResult.Types.Result.Success)
                    {
                        _log.Error(FormattableStringFactory.Create("[{0}]: Failed with result {1}.", _userId, result.Result));
                        return false;
                    }

                    _log.Info(FormattableStringFactory.Create("[{0}]: Finished", _userId));
                    return true;
                }
                finally
                {
                    // Runs on every exit path, so a finished or failed clear leaves no handler on
                    // the shared module.
                    _emulatorModule.ClearAndroidUserResultReceived -= 
                        HandleClearAndroidUserResultReceived;
                }
            }

            private void HandleClearAndroidUserResultReceived(
                object sender, AndroidUserEventArgs<ClearAndroidUserResult> args)
            {
                // The module event is shared by all in-flight clears, so results for other request
                // ids are ignored.
                if (args.Data.RequestId != _requestId)
                {
                    return;
                }

                // TrySetResult ignores any duplicate result after the first.
                _waitForResponseTask.TrySetResult(args.Data);
            }
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
