using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.Emulator
{
    /// <summary>
    /// Helps launching games and setting the mouse input mode in the emulator.
    /// </summary>
    public interface IEmulatorLaunchGameHelper
    {
        /// <summary>
        /// Launches a game with the given request.
        /// </summary>
        Task<bool> LaunchAsync(LaunchGamePcsRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Sets the mouse input mode with the given request.
        /// </summary>
        Task<bool> SetMouseInputModeAsync(SetMouseInputModeRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Factory to create an instance of IEmulatorLaunchGameHelper.
        /// </summary>
        public interface IFactory
        {
            /// <summary>
            /// Builds a helper that forwards launch and mouse input mode requests to the given
            /// delegates. Both delegates get the caller's cancellation token and return whether the
            /// request succeeded, so the helper adds no launch logic of its own.
            /// </summary>
            IEmulatorLaunchGameHelper Create(
                Func<LaunchGamePcsRequest, CancellationToken, Task<bool>> launchAsync,
                Func<SetMouseInputModeRequest, CancellationToken, Task<bool>> setMouseInputModeAsync);
        }
    }
}
