using Jab;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>
    /// Registrations of the emulator audio's services.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IVolumeConnectionManagerFactory), typeof(VolumeConnectionManagerFactory))]
    public interface IAudioServiceProvider
    {
    }
}
