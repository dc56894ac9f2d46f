using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.Dev
{
    /// <summary>
    /// This module is only available in the DEV_EMULATOR stage (and after).
    /// </summary>
    public interface IDevSignInModule : IModule<Visible, DevEmulator>
    {
        /// <summary>
        /// To retrieve a controller from a module.
        /// Returns null, if it doesn't exist.
        /// </summary>
        /// <returns>The controller, or null.</returns>
        IDevSignInController GetController();
    }
}
