using Jab;

namespace Google.Hpe.Service.GuestEvents
{
    /// <summary>
    /// Registration of the guest events module (the guest's crashes, as the emulator's tombstones report them).
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IGuestEventsModule), typeof(GuestEventsModule))]
    public interface IGuestEventsServiceProvider
    {
    }
}
