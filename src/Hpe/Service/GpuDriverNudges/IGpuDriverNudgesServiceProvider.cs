using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.GpuDriverNudges
{
    /// <summary>
    /// Registration of the GPU driver nudges module; it starts with the <see cref="Visible"/> stage, so the emulator's
    /// selected GPU is watched for a driver to nudge about whether or not anything asks for its state.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IGpuDriverNudgesModule), typeof(GpuDriverNudgesModule))]
    [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, IGpuDriverNudgesModule>))]
    public interface IGpuDriverNudgesServiceProvider
    {
    }
}
