using System;
using System.Threading;
using Google.Hpe.Shared.V1;

namespace Google.Play.Games.Service.BattlestarEnvironment.API
{
    /// <summary>
    /// A flags snapshot checked out by one user, which keeps it unchanged until it checks it in.
    /// </summary>
    public sealed class BattlestarFlagsCheckout
    {
        private Action<BattlestarFlagsCheckout>? _checkIn;

        /// <param name="snapshot">The checked-out flags.</param>
        /// <param name="checkIn">Called on the first <see cref="CheckIn"/>.</param>
        public BattlestarFlagsCheckout(ExperimentFlagSnapshot snapshot, Action<BattlestarFlagsCheckout> checkIn)
        {
            Snapshot = snapshot;
            _checkIn = checkIn;
        }

        /// <summary>The checked-out flags.</summary>
        public ExperimentFlagSnapshot Snapshot { get; }

        /// <summary>Gives the snapshot back; later calls do nothing.</summary>
        public void CheckIn()
        {
            Interlocked.Exchange(ref _checkIn, null)?.Invoke(this);
        }
    }
}
