using Jab;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Registrations of the data wipe fix pieces that need no WPF: the state manager that keeps the app library
    /// snapshots and the games to reinstall after a wipe, the foreground library queries and the game installer.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IDataWipeFixStateManager), typeof(DataWipeFixStateManager))]
    [Singleton(typeof(IForegroundAppLibraryQueries), typeof(ForegroundAppLibraryQueries))]
    [Singleton(typeof(IGameInstallationManager), typeof(GameInstallationManager))]
    public interface IDataWipeFixServiceProvider
    {
    }
}
