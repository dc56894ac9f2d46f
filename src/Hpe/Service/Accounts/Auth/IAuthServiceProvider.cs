using Jab;

namespace Google.Hpe.Service.Accounts.Auth
{
    /// <summary>
    /// Registrations of the sign-in's helpers.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ISocketManager), typeof(SocketManager))]
    public interface IAuthServiceProvider
    {
    }
}
