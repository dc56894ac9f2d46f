using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>
    /// Hands out audio controllers for one emulator process: each is an
    /// <see cref="AudioSessionScope"/> that takes a free PCM card of the VM while it is active and
    /// ends when the VM no longer reports that card.
    /// </summary>
    public sealed class AudioControlUnit : ScopeHosted, IAudioControlUnit
    {
        private readonly object _lock = new();
        private readonly PcmCardManager _pcmCardManager;
        private readonly AudioSessionScope.Factory _audioSessionScopeFactory;
        private Scoped<IAudioControlController>? _controller;

        /// <param name="volumeConnectionManagerFactory">
        /// Connects a session to its Windows audio session; null for the usual one.
        /// </param>
        public AudioControlUnit(
            IKiwiVmCommUnit kiwiVmCommUnit,
            IPcsCommUnit pcsCommUnit,
            IEventSchedulerFactory eventSchedulerFactory,
            IClock clock,
            IDelayer delayer,
            IRecorderLogger recorderLogger,
            IVolumeConnectionManagerFactory? volumeConnectionManagerFactory)
        {
            _pcmCardManager = new PcmCardManager(Require.NotNull(kiwiVmCommUnit), HostInvalidationToken);
            _audioSessionScopeFactory = new AudioSessionScope.Factory(
                kiwiVmCommUnit,
                Require.NotNull(eventSchedulerFactory),
                Require.NotNull(clock),
                Require.NotNull(delayer),
                Require.NotNull(recorderLogger),
                Require.NotNull(pcsCommUnit),
                _pcmCardManager,
                volumeConnectionManagerFactory ?? new VolumeConnectionManagerFactory());
        }

        public event EventHandler<ChangeVolumeSettingArgs>? VolumeSettingChangeRequested;

        /// <summary>The one controller of a single-window host, made on the first call.</summary>
        [Obsolete("use GetNextAvailableController for multi window configuration.")]
        public Scoped<IAudioControlController> GetController()
        {
            lock (_lock)
            {
                return _controller ??= GetNextAvailableController();
            }
        }

        public Scoped<IAudioControlController> GetNextAvailableController()
        {
            IAdopted<AudioSessionScope> adopted = Adopt(_audioSessionScopeFactory.Create());
            AudioSessionScope scope = adopted.Scope;
            scope.VolumeSettingChangeRequested += (_, args) => VolumeSettingChangeRequested?.Invoke(this, args);

            // Once active the scope holds its card; tying the two lets the card manager end the
            // scope when the VM drops the card.
            WhenActive(scope.AsScopedAudioController).AsyncCall((_, _) =>
            {
                _pcmCardManager.AssociateScope(scope.PcmCardIndex, adopted);
                return Task.CompletedTask;
            });

            return scope.AsScopedAudioController;
        }
    }
}
