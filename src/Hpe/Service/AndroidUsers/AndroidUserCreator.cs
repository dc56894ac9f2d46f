/*
 * Creates a new Android user by sending a create request with a fresh creation id and waiting for
 * the emulator module to report the matching result. CreateAndroidUserAsync builds a per-call
 * Creator. The Creator subscribes to result events before sending, awaits the result whose id
 * matches, and unsubscribes on every path. A refused send, a non-Success result, cancellation and
 * any exception all map to a failure result with zero ids instead of propagating.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Gateway;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.AndroidUsers
{
    // Deals with android users.
    internal class AndroidUserCreator : IAndroidUserCreator
    {
        /// <summary>
        /// Static, so ids are unique across all creators in the process; it is a separate counter
        /// from the one AndroidUserClearer uses.
        /// </summary>
        private static Utils.AtomicInteger _nextUserCreationId;
        private readonly IEmulatorModule _emulatorModule;

        public AndroidUserCreator(IEmulatorModule emulatorModule)
        {
            _emulatorModule = Require.NotNull(emulatorModule);
        }

        /// <summary>
        /// The caller supplies the controller and token per call; no state from one creation is
        /// kept on this instance.
        /// </summary>
        public Task<IAndroidUserCreator.Result> CreateAndroidUserAsync(
            IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController,
            CancellationToken cancellationToken)
        {
            return new Creator(
                userCreationId: _nextUserCreationId.IncrementAndGet(),
                emulatorModule: _emulatorModule,
                emulatorAndroidUserRequestsController: emulatorAndroidUserRequestsController,
                cancellationToken: cancellationToken).CreateAsync();
        }

        private static readonly Logger _log = Logger.ForEnclosingType();

        class Creator
        {
            private readonly int _userCreationId;

            private readonly IEmulatorModule _emulatorModule;
            private readonly IEmulatorAndroidUserRequestsController _emulatorAndroidUserRequestsController;
            private readonly CancellationToken _cancellationToken;

            /// <summary>
            /// Created without RunContinuationsAsynchronously, so TrySetResult may run the awaiting
            /// continuation on the thread raising the event.
            /// </summary>
            private readonly TaskCompletionSource<CreateAndroidUserResult> _waitForResponseTask
                = new();

            public Creator(
                int userCreationId,
                IEmulatorModule emulatorModule,
                IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController,
                CancellationToken cancellationToken)
            {
                _userCreationId = userCreationId;

                _emulatorModule = emulatorModule;
                _emulatorAndroidUserRequestsController = emulatorAndroidUserRequestsController;
                _cancellationToken = cancellationToken;
            }

            public async Task<IAndroidUserCreator.Result> CreateAsync()
            {
                _log.Info(FormattableStringFactory.Create(
                    "Android user creation [{0}]: Started.", _userCreationId));

                try
                {
                    // Attached before the send, so a result arriving immediately is still caught.
                    _emulatorModule.CreateAndroidUserResultReceived +=
                        HandleCreateAndroidUserResultReceived;

                    if (!await SendRequestToEmulatorAsync(_emulatorAndroidUserRequestsController))
                    {
                        _log.Error(FormattableStringFactory.Create(
                            "Android user creation [{0}]: Failed sending a request.",
                            _userCreationId));
                        return CreateFailResult();
                    }

                    // Waits with the caller's token; the catches below turn a canceled or failed
                    // wait into a failure result.
                    var result = await _waitForResponseTask.WaitAsOwnerAsync(_cancellationToken);

                    // The null-conditional also treats a null result as failure.
                    if (result?.Result != CreateAndroidUserResult.Types.Result.Success)
                    {
                        _log.Error(FormattableStringFactory.Create(
                            "Android user creation [{0}]: Failed.",
                            _userCreationId));
                        return CreateFailResult();
                    }

                    _log.Info(FormattableStringFactory.Create(
                        "Android user creation [{0}]: Finished (user id: ",
                        _userCreationId), FormattableStringFactory.Create(
                        "{0}).", result.UserId.Id));

                    // Success carries the user id and serial number taken from the emulator's
                    // result.
                    return new IAndroidUserCreator.Result(
                        Success: true,
                        AndroidUserId: result.UserId.Id,
                        UserSerialNumber: result.UserSerialNumber);
                }
                catch (TaskCanceledException)
                {
                    // Only TaskCanceledException lands here as a warning. Other
                    // OperationCanceledException types fall to the general catch and are logged as
                    // errors.
                    _log.Warn(FormattableStringFactory.Create(
                        "Android user creation [{0}]: Canceled", _userCreationId));
                    return CreateFailResult();
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, not the stack trace.
                    _log.Error(FormattableStringFactory.Create(
                        "Android user creation [{0}]: Failed with exception: ",
                        _userCreationId), FormattableStringFactory.Create(
                        "{0}.", e.Message));
                    return CreateFailResult();
                }
                finally
                {
                    // Unsubscribes on every exit, so the shared module keeps no handler for a
                    // finished creation.
                    _emulatorModule.CreateAndroidUserResultReceived -= 
                        HandleCreateAndroidUserResultReceived;
                }
            }

            private Task<bool> SendRequestToEmulatorAsync(
                IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController)
            {
                var request = new CreateAndroidUserRequest
                {
                    UserCreationId = _userCreationId
                };
                return emulatorAndroidUserRequestsController.CreateAndroidUserAsync(request);
            }

            private void HandleCreateAndroidUserResultReceived(
                object sender, AndroidUserEventArgs<CreateAndroidUserResult> e)
            {
                // Results for other concurrent creations arrive on the same event and are ignored
                // by id.
                if (e.Data.UserCreationId != _userCreationId)
                {
                    return;
                }

                // Later duplicate results are ignored by TrySetResult.
                _waitForResponseTask.TrySetResult(e.Data);
            }

            /// <summary>
            /// Both ids are zero on failure, so only Success tells a caller whether the ids mean
            /// anything.
            /// </summary>
            private static IAndroidUserCreator.Result CreateFailResult()
                => new IAndroidUserCreator.Result(
                    Success: false,
                    AndroidUserId: 0,
                    UserSerialNumber: 0);
        }
    }
}
