using Jab;

namespace Google.Hpe.Service.Accounts.Auth
{
    /// <summary>
    /// Registrations of the sign-in, its helpers, the refresh token revoker and the Android auth code exchange.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ILoginHandler), typeof(LoginHandler))]
    [Singleton(typeof(IAndroidAuthCodeManager), typeof(AndroidAuthCodeManager))]
    [Singleton(typeof(ISocketManager), typeof(SocketManager))]
    [Singleton(typeof(IRefreshTokenRevoker), typeof(RefreshTokenRevoker))]
    public interface IAuthServiceProvider
    {
    }
}
