using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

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

        public SystemCompatibilityModule()
        {
            _controller = WhenActive<ISystemCompatibilityController>(() => new SystemCompatibilityController(this));
        }

        public bool IsLoggingEnabled
        {
            get => _isLoggingEnabled;
            set => _isLoggingEnabled = value;
        }

        public Scoped<ISystemCompatibilityController> GetController() => _controller;
    }
}
