/*
 * Builds an AppSessionKey from either kind of launch request by pairing the request's package name
 * with the Android user token, so both launch paths key sessions the same way.
 */
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.AppSession
{
    internal static class AppSessionExtensions
    {
        internal static AppSessionKey ToAppSessionKey(this LaunchGameRequest request, AndroidUserToken userToken) =>
            new AppSessionKey(request.PackageName, userToken);

        internal static AppSessionKey ToAppSessionKey(this LaunchGamePcsRequest request, AndroidUserToken userToken) =>
            new AppSessionKey(request.PackageName, userToken);
    }
}
