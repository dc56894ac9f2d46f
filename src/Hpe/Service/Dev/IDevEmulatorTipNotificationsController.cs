using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Dev
{
    /// <summary>
    /// Tells the developer, with tips, when the emulator is starting up or stopping. Its host keeps
    /// it running.
    /// </summary>
    public interface IDevEmulatorTipNotificationsController : IScopeHosted
    {
    }
}
