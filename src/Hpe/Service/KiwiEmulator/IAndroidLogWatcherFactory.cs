namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Creates the watcher that tells when the emulator's Android log file is created.
    /// </summary>
    public interface IAndroidLogWatcherFactory
    {
        /// <summary>A watcher of <paramref name="logFile"/>, already raising its events.</summary>
        IFileSystemWatcherWrapper CreateLogWatcher(string logFile);
    }
}
