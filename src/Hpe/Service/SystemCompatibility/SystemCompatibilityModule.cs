using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// Checks whether the machine can run the emulator VM, through a <see cref="SystemCompatibilityController"/>
    /// available while the program is runnable.
    /// </summary>
    public sealed class SystemCompatibilityModule : Module<Runnable>, ISystemCompatibilityModule
    {
        private readonly Scoped<ISystemCompatibilityController> _controller;
        private volatile bool _isLoggingEnabled = true;
        private readonly MutableObservable<SystemCompatibilityResult> _state = new(SystemCompatibilityResult.Success);

        public SystemCompatibilityModule(IDialogService dialogService, Util.IProcessUtil processUtil)
        {
            _controller = WhenActive<ISystemCompatibilityController>(
                () => new SystemCompatibilityController(this, _state, dialogService, processUtil));
            SystemIsCompatibleState = StandardOperators.Map(_state.AsStateObservable, result => result.IsSuccessful());
            SystemCompatibleScope = WhenActive()
                .After(ct => SystemIsCompatibleState.WaitUntil(compatible => compatible, ct))
                .AsyncCall(ct => SystemIsCompatibleState.WaitUntil(compatible => !compatible, ct));
        }

        public bool IsLoggingEnabled
        {
            get => _isLoggingEnabled;
            set => _isLoggingEnabled = value;
        }

        public IStateObservable<SystemCompatibilityResult> ObservableSystemCompatibilityState => _state.AsStateObservable;

        public IStateObservable<bool> SystemIsCompatibleState { get; }

        public IScope SystemCompatibleScope { get; }

        public Tier AssessedMachineTier =>
            _state.GetCurrentState().Assessment?.MachineTier?.MachineTier ?? Tier.Unknown;

        public Scoped<ISystemCompatibilityController> GetController() => _controller;
    }
}
