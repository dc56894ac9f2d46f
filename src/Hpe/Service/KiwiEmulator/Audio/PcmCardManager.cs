using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>
    /// Manages the lifecycle of card indices and their associated scopes. Card indices can be acquired using `TryGetAvailablePcmCardAsync`
    /// and kept running as long as a scope is associated via `AssociateScope`. Scopes will automatically be invalidated when a card index
    /// is no longer present.
    /// </summary>
    internal class PcmCardManager
    {
        /// <summary>
        /// Card indices move between three places under _pcmLock: present (reported by the VM),
        /// available (queued for hand-out) and scoped (in _scopes). A card is queued only while
        /// present and unscoped.
        /// </summary>
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IStateObservable<KiwiVmCommState> _kiwiVmCommState;
        private readonly CancellationToken _cancellationToken;
        private readonly object _pcmLock = new object();
        private HashSet<int> _pcmCardsPresent = new HashSet<int>();
        private readonly ConcurrentQueue<int> _pcmCardsAvailable = new ConcurrentQueue<int>();
        private readonly ConcurrentDictionary<int, IAdopted<AudioSessionScope>> _scopes = new ConcurrentDictionary<int, IAdopted<AudioSessionScope>>();

        internal PcmCardManager(IKiwiVmCommUnit kiwiVmCommUnit, CancellationToken token)
        {
            _kiwiVmCommState = kiwiVmCommUnit.ObservableKiwiVmCommState;
            _cancellationToken = token;
            // Runs for the life of the token; the returned task is not awaited, so exceptions from
            // the observer loop surface on that task only.
            ObserveKiwiVmCommStateAsync();
        }

        private async Task ObserveKiwiVmCommStateAsync()
        {
            await foreach (KiwiVmCommState state in _kiwiVmCommState.AllChangesAsync(cancellationToken: _cancellationToken))
            {
                ObserveKiwiVmCommState(state);
            }
        }

        /// <summary>
        /// Runs on the thread pool because the fallback path blocks for up to 500 ms waiting for
        /// the VM to report cards. Returns null when no card appears in that window.
        /// </summary>
        internal Task<int?> TryGetAvailablePcmCardAsync() =>
            Task.Run<int?>(() =>
            {
                if (_pcmCardsAvailable.TryDequeue(out int index))
                {
                    return index;
                }

                // try again after some time before returning null as the VM might not return results instantly
                SpinWait.SpinUntil(() => !_pcmCardsAvailable.IsEmpty, 500);
                // SpinUntil may return true yet another caller can dequeue first, so this second
                // TryDequeue can still fail.
                if (_pcmCardsAvailable.TryDequeue(out index))
                {
                    return index;
                }

                _log.Error($"Failed to dequeue a PCM card.");
                return null;
            }, _cancellationToken);

        /// <summary>
        /// Contains on a ConcurrentQueue is a linear scan; the lock keeps the check and the Enqueue
        /// together so the same index is never queued twice by concurrent frees.
        /// </summary>
        internal void FreePcmCard(int pcmCardIndex)
        {
            using Lock _ = Lock.On(_pcmLock);
            if (_pcmCardsAvailable.Contains(pcmCardIndex))
            {
                _log.Error($"Tried to free card that is already free at index {pcmCardIndex}");
                return;
            }
            _pcmCardsAvailable.Enqueue(pcmCardIndex);
        }

        /// <summary>
        /// Associates a scope with a card index
        /// </summary>
        internal void AssociateScope(int pcmIndex, IAdopted<AudioSessionScope> scope)
        {
            // An index can hold only one scope; a second association is logged and the new scope
            // is neither stored nor invalidated here.
            if (!_scopes.TryAdd(pcmIndex, scope))
            {
                _log.Error($"Failed to associate scope at index {pcmIndex}");
            }
        }

        /// <summary>
        /// Each state change replaces the whole present set. A null state or missing audio states
        /// counts as no cards present, which invalidates every associated scope.
        /// </summary>
        private void ObserveKiwiVmCommState(KiwiVmCommState kiwiVmCommState)
        {
            HashSet<int> pcmCardsPresent = (kiwiVmCommState?.KiwiVmAudioStates?.AudioSessionStates ?? Enumerable.Empty<Google.Hpe.Service.V1.AudioSessionState>()).Select(static state => state.CardIndex).ToHashSet();
            using Lock _ = Lock.On(_pcmLock);

            // Stop scopes associated with a card that is no longer present
            foreach (int cardIndex in _pcmCardsPresent.Except(pcmCardsPresent))
            {
                // A card that disappears while still queued stays in the available queue; only its
                // scope is removed here.
                if (_scopes.TryRemove(cardIndex, out IAdopted<AudioSessionScope> scope))
                {
                    scope.Invalidate();
                }
            }

            // Free any newly present card that is not associated with a scope
            IEnumerable<int> freeCards = pcmCardsPresent.Except(_pcmCardsPresent).Except(_scopes.Keys).ToList();

            // Update present cards
            _pcmCardsPresent = pcmCardsPresent;

            // Enqueue the free cards
            foreach (int card in freeCards)
            {
                if (!_pcmCardsAvailable.Contains(card))
                {
                    _pcmCardsAvailable.Enqueue(card);
                }
            }
        }
    }
}
