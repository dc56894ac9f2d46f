using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.AppSession.EmulatorSurface
{
    /// <summary>
    /// Adds a guest display for each surface through the Kiwi VM, which answers with the guest display it added and
    /// the host display (window) that shows it; the guest's own list of displays (the Play client service state)
    /// gives the display's metadata, and is what counts. An answer names no request, so adds run one at a time.
    /// </summary>
    internal sealed class EmulatorGuestDisplayManager : IEmulatorGuestDisplayManagerTestInterface
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private static readonly TimeSpan _defaultDisplayTimeout = TimeSpan.FromSeconds(30);

        private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
        private readonly SemaphoreSlim _addLock = new(1, 1);
        /// <summary>Host display id to guest display id.</summary>
        private readonly ConcurrentDictionary<long, int> _guestDisplayIds = new();
        private TimeSpan _displayTimeout = _defaultDisplayTimeout;

        public EmulatorGuestDisplayManager(IKiwiEmulatorModule kiwiEmulatorModule)
        {
            _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
        }

        public async Task<IEmulatorGuestDisplayManager.DisplayInfo?> AddDisplayAsync(
            IRecorderLogger recorderLogger, AddGuestDisplayRequest request, CancellationToken cancellationToken)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(_displayTimeout);
            await _addLock.WaitAsync(cancellationToken);
            var response = new TaskCompletionSource<AddGuestDisplayResponse>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            void HandleResponse(object? sender, AddGuestDisplayResponseArgs e) => response.TrySetResult(e.Result);
            try
            {
                // Subscribed before sending, so that a fast answer is caught.
                _kiwiEmulatorModule.AddGuestDisplayResponseReceived += HandleResponse;
                if (!await _kiwiEmulatorModule.RequestController.AddGuestDisplayAsync(request))
                {
                    throw new EmulatorException("The add guest display request could not be sent");
                }

                var added = await response.WaitAsOwnerAsync(timeout.Token);
                if (_guestDisplayIds.ContainsKey(added.HostDisplayId) ||
                    _guestDisplayIds.Values.Contains(added.GuestDisplayId))
                {
                    _log.Warn($"guest display {added.GuestDisplayId} of host display {added.HostDisplayId}",
                        "is already registered");
                    return null;
                }

                var state = await _kiwiEmulatorModule.ObservableKiwiEmulatorState.WaitUntil(
                    s => GuestDisplay(s, added.GuestDisplayId) != null, timeout.Token);
                _guestDisplayIds[added.HostDisplayId] = added.GuestDisplayId;
                _log.Info($"guest display {added.GuestDisplayId} added for host display {added.HostDisplayId}");
                return new IEmulatorGuestDisplayManager.DisplayInfo(
                    GuestDisplay(state, added.GuestDisplayId)!.Clone(),
                    new IEmulatorGuestDisplayManager.HostDisplay(added.HostDisplayId,
                        DesiredDensity(request.DisplaySettings, state.KiwiVmState)));
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new EmulatorException($"No guest display was added within {_displayTimeout}");
            }
            finally
            {
                _kiwiEmulatorModule.AddGuestDisplayResponseReceived -= HandleResponse;
                _addLock.Release();
            }
        }

        public async Task<bool> RemoveDisplayAsync(IRecorderLogger recorderLogger, long hostDisplayId, int guestId)
        {
            if (!_guestDisplayIds.TryGetValue(hostDisplayId, out var mappedGuestId) || mappedGuestId != guestId)
            {
                throw new EmulatorException($"No guest display {guestId} is mapped to host display {hostDisplayId}");
            }

            try
            {
                // A display the guest no longer lists is gone already: nothing is asked of it.
                var state = _kiwiEmulatorModule.ObservableKiwiEmulatorState;
                return GuestDisplay(state.GetCurrentState(), guestId) != null &&
                       await _kiwiEmulatorModule.RequestController.RemoveGuestDisplayAsync(
                           new RemoveGuestDisplayRequest { GuestDisplayId = guestId }) &&
                       await state.WaitUntil(s => GuestDisplay(s, guestId) == null, _displayTimeout);
            }
            finally
            {
                // The guest is the source of truth: the mapping goes whatever it answered.
                _guestDisplayIds.TryRemove(new KeyValuePair<long, int>(hostDisplayId, guestId));
            }
        }

        void IEmulatorGuestDisplayManagerTestInterface.SetDisplayTimeout(TimeSpan displayTimeout) =>
            _displayTimeout = displayTimeout;

        private static AndroidDisplayMetadata? GuestDisplay(KiwiEmulatorState state, int guestDisplayId) =>
            state.PcsState?.AndroidDisplays?.Displays?.FirstOrDefault(d => d.AndroidDisplayId == guestDisplayId);

        /// <summary>
        /// The density the display is to have, as the legacy surface refines a launch's: the Kiwi VM's
        /// recommendation for the display's size, or the one asked for where it recommends none.
        /// </summary>
        private static int DesiredDensity(AndroidDisplaySettings? settings, KiwiVmState? kiwiVmState)
        {
            var recommended = settings?.DisplaySize is { } size
                ? AndroidDisplay.GetRecommendedDisplayDensity(size, kiwiVmState?.RecommendedGuestDisplayDensity)
                : 0;
            return recommended != 0 ? recommended : settings?.DisplayDensity ?? 0;
        }
    }
}
