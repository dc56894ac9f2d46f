/*
 * Processes install events one at a time. Each input, and the final shutdown call, returns zero or
 * more events. Each result sequence is annotated non-null, but its items may be null.
 */
using JetBrains.Annotations;
using System.Collections.Generic;

namespace Google.Hpe.Service.AppLibrary.Metrics
{
    public interface IInstallEventStreamProcessor
    {
        [NotNull][ItemCanBeNull] IEnumerable<InstallEventProcessingInfo> ProcessNextEvent(
            InstallEventProcessingInfo installEventInfo);

        [NotNull][ItemCanBeNull] IEnumerable<InstallEventProcessingInfo> OnShutdown();
    }
}
