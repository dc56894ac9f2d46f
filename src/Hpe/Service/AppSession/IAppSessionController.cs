/*
 * Launches games and exits apps for an app session. Both methods accept an optional Android user
 * controller that defaults to null.
 */
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.AppSession.Utils;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using JetBrains.Annotations;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.Phenotype;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// External controller (only allowed from <see cref="ServiceLib.Modules.AppSessionModule"/>)
    /// </summary>
    public interface IAppSessionController
    {
        /// <summary>
        /// Launch returns a bool result. forceLaunch defaults to false.
        /// </summary>
        Task<bool> LaunchAsync(LaunchGameRequest request, [CanBeNull] Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController androidUserController = null, bool forceLaunch = false);

        /// <summary>
        /// Exit is identified by package name and a stopping reason, and its plain Task gives
        /// completion but no success flag.
        /// </summary>
        Task ExitAppAsync(string packageName, AppSessionState.Types.Stopping.Types.StoppingReason reason, [CanBeNull] Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController userController = null);
    }
}
