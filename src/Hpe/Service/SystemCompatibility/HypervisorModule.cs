using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// The hypervisor the emulator VM runs on, read from the system compatibility check, through a
    /// <see cref="HypervisorController"/> available while the program is runnable.
    /// </summary>
    public sealed class HypervisorModule : Module<Runnable>, IHypervisorModule
    {
        /// <param name="systemCompatibilityModule">The compatibility check that assesses the hypervisor.</param>
        public HypervisorModule(ISystemCompatibilityModule systemCompatibilityModule)
        {
            Require.NotNull(systemCompatibilityModule);
            Controller = WhenActive<IHypervisorController>(() => new HypervisorController(systemCompatibilityModule));
        }

        /// <inheritdoc />
        public Scoped<IHypervisorController> Controller { get; }
    }
}
