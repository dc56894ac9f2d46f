/*
 * Wraps two delegates supplied at creation. Launch requests pass through unchanged, while mouse
 * input mode requests go to their delegate and, only when it reports success, the new mode is
 * written to the runtime settings module. The factory carries the injected settings module and
 * pairs it with the per-instance delegates.
 */
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Utils.AutoFactory;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Emulator
{
    /// <summary>
    /// Forwards game launches and mouse input mode changes, recording the applied mouse input mode.
    /// </summary>
    public sealed class EmulatorLaunchGameHelper : IEmulatorLaunchGameHelper
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Supplied by the creator; the helper adds nothing around launches.
        /// </summary>
        private readonly Func<LaunchGamePcsRequest, CancellationToken, Task<bool>> _launchAsync;

        private readonly Func<SetMouseInputModeRequest, CancellationToken, Task<bool>> _setMouseInputModeAsync;

        // Singletons
        private readonly IRuntimeSettingsModule _runtimeSettingsModuleRef;


        [AutoFactory(ReturnType = typeof(IEmulatorLaunchGameHelper),
            FactoryBaseType = typeof(IEmulatorLaunchGameHelper.IFactory))]
        private EmulatorLaunchGameHelper(
            Func<LaunchGamePcsRequest, CancellationToken, Task<bool>> launchAsync,
            Func<SetMouseInputModeRequest, CancellationToken, Task<bool>> setMouseInputModeAsync,
            [Injected] IRuntimeSettingsModule runtimeSettingsModuleRef)
        {
            _launchAsync = Require.NotNull(launchAsync);
            _setMouseInputModeAsync = Require.NotNull(setMouseInputModeAsync);
            _runtimeSettingsModuleRef = Require.NotNull(runtimeSettingsModuleRef);
        }


        /// <summary>
        /// Returns the delegate's result as is; its exceptions propagate to the caller.
        /// </summary>
        public async Task<bool> LaunchAsync(
            LaunchGamePcsRequest request,
            CancellationToken cancellationToken)
        {
            return await _launchAsync(request, cancellationToken);
        }

        public async Task<bool> SetMouseInputModeAsync(
            SetMouseInputModeRequest request,
            CancellationToken cancellationToken)
        {
            // An exception from the delegate skips both branches, leaving the stored mode
            // unchanged.
            bool success = await _setMouseInputModeAsync(request, cancellationToken);
            if (success)
            {
                _log.Debug($"The new mouse input mode is {request.MouseInputMode}");
                // Written only after success, so the stored setting matches a mode the delegate
                // reported as applied.
                _runtimeSettingsModuleRef.MouseInputMode = request.MouseInputMode;
            }
            else
            {
                // On false, the runtime setting keeps its previous value.
                _log.Error($"Failed attempting to set new mouse mode to {request.MouseInputMode}.",
                    $"Skipping broadcast.");
            }
            return success;
        }

        // Nested types
        // ------------

        public class Factory : IEmulatorLaunchGameHelper.IFactory
        {
            private readonly IRuntimeSettingsModule _runtimeSettingsModuleRef;

            public Factory(
                IRuntimeSettingsModule runtimeSettingsModuleRef)
            {
                _runtimeSettingsModuleRef = runtimeSettingsModuleRef;
            }

            /// <summary>
            /// Builds a fresh helper for each pair of delegates, sharing the factory's settings
            /// module.
            /// </summary>
            public IEmulatorLaunchGameHelper Create(
                Func<LaunchGamePcsRequest, CancellationToken, Task<bool>> launchAsync,
                Func<SetMouseInputModeRequest, CancellationToken, Task<bool>> setMouseInputModeAsync)
            {
                return new EmulatorLaunchGameHelper(
                    launchAsync,
                    setMouseInputModeAsync,
                    _runtimeSettingsModuleRef);
            }
        }
    }
}
