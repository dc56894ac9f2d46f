using System.Collections.Generic;
using Google.Hpe.Service.KiwiEmulator.Utils;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Creates the monitor that follows Android's boot in the emulator's serial log.
    /// </summary>
    public interface IAndroidBootMonitorFactory
    {
        /// <summary>
        /// A monitor of <paramref name="logFile"/>: a line matching one of
        /// <paramref name="bootFailureLogPatternsNeedingWipe"/> reports a boot failure that needs a
        /// data wipe, and one matching a pattern of <paramref name="bootProgressLogPatterns"/>
        /// reports that pattern's progress.
        /// </summary>
        IAndroidBootMonitor CreateBootMonitor(
            string logFile,
            IList<string> bootFailureLogPatternsNeedingWipe,
            IList<(string, int)> bootProgressLogPatterns);
    }
}
