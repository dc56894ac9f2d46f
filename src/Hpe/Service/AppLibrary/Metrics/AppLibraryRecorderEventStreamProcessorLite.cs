/*
 * Turns a failed install sequence into records: the last event unchanged, then an internal-error
 * copy for every failure type except GPHSDownloadUnknown.
 */
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.AppLibrary.Metrics
{
    internal class AppLibraryRecorderEventStreamProcessorLite : AppLibraryRecorderEventStreamProcessorBase
    {
        /// <summary>
        /// Runs as a lazy iterator, so nothing is produced until the caller enumerates; the
        /// original event always comes first.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<InstallEventProcessingInfo> ProcessFailure(InstallEventSequenceFailureTypeWrapper.Types.InstallEventSequenceFailureType failureType,
            EventWithTrace lastEvent)
        {
            yield return lastEvent.InstallEventInfo;
            // For GPHSDownloadUnknown only the original event is emitted.
            if (failureType != InstallEventSequenceFailureTypeWrapper.Types.InstallEventSequenceFailureType.GPHSDownloadUnknown)
            {
                // The failure type's numeric enum value becomes the descriptor, identifying which
                // failure occurred.
                long failureDescriptor = (long)failureType;

                // We create a copy of lastEvent with the error event code and the
                // descriptor describing the error type.
                yield return lastEvent.InstallEventInfo with
                {
                    EventCode = BattlestarEventCode.GphsInstallFailedInternalError,
                    Descriptor = failureDescriptor,
                };
            }
        }
    }
}
