using Google.Hpe.Scoping;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// The hypervisor the emulator VM runs on, through a controller available once it is known.
    /// </summary>
    public interface IHypervisorModule
    {
        /// <summary>The controller, available while the module is active.</summary>
        Scoped<IHypervisorController> Controller { get; }
    }
}
