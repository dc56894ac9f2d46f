using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Launch;
using System.Threading.Tasks;

namespace Google.Hpe.Service.BlueScreenMonitoring
{
    /// <summary>
    /// Starts in the Runnable stage and reports crash dumps.
    /// </summary>
    public interface IBlueScreenMonitoringModule : IEagerService<Runnable>
    {
        /// <summary>
        /// Can be awaited if needed to make sure crash and dugga dumps are being reported, 
        /// but there is no guarantee about when this task will complete.
        /// Calling this is optional because it is started when the module starts.
        /// </summary>
        Task ReportCrashDumpsTask { get; }

        /// <summary>
        /// Sets up crash upload configuration for better crash reporting. This API should be called after
        /// CrashLibrary module has started but, before KiwiEmulatorModule has been started.
        /// Must be called at least once, otherwise module will throw NullReferenceException during
        /// its Run stage.
        /// </summary>
        void StartEarlyChecksAndReporting();

        /// <summary>
        /// Starts monitoring reliability around Kiwi emulator hangs.
        /// </summary>
        /// <param name="kiwiEmulatorModule">Emulator module to monitor.</param>
        void StartTrackingEmulator(IKiwiEmulatorModule kiwiEmulatorModule);
    }
}
