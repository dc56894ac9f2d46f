/*
 * Registers AppUninstallerCommandHandler with Jab as a singleton CommandHandler.
 */
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.PcGameLibraryCommandHandler;
using Google.Hpe.Utils;
using Jab;

namespace Google.Hpe.Service.PcGameLibraryCommandHandler {
    [ServiceProviderModule]
    [Singleton(typeof(CommandHandler), typeof(AppUninstallerCommandHandler))]
    public class AppUninstallerServiceProvider { }
}
