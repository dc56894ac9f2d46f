using System.Threading.Tasks;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Used as an extension to <see cref="ServiceLib.Modules.GameplayCrashModule"/> fields and properties for testing
    /// purposes. This is intended for our tests and should not be used anywhere else.
    /// </summary>
    internal interface IGameplayCrashModuleTestInterface
    {
        /// <summary>
        /// Tests await these tasks to know when the crash handling has finished.
        /// </summary>
        Task AppCrashedTask { get; }

        Task EmulatorCrashDuringGameplayTask { get; }
    }
}
