using Jab;

namespace Google.Hpe.Service.Accounts.Auth
{
    /// <summary>
    /// Registrations of the sign-in's helpers and the refresh token revoker.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ISocketManager), typeof(SocketManager))]
    [Singleton(typeof(IRefreshTokenRevoker), typeof(RefreshTokenRevoker))]
    public interface IAuthServiceProvider
    {
    }
}
