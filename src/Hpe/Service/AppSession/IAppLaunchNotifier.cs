/*
 * Declares two launch events: success, which carries the Android user controller and the package
 * name, and failure, which carries no launch data.
 */
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.AppSession
{
    public interface IAppLaunchNotifier
    {
        public sealed class AppLaunchInfo : System.EventArgs
        {
            public AppLaunchInfo(IAndroidUserController controller, string packageName) : base()
            {
                UserController = controller;
                PackageName = packageName;
            }

            public IAndroidUserController UserController { get; }

            public string PackageName { get; }
        }

        event System.EventHandler<AppLaunchInfo> AppLaunched;
        event System.EventHandler AppLaunchFailed;
    }
}
