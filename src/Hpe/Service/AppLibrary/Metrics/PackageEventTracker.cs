using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using static Google.Hpe.Service.AppLibrary.Metrics.AppLibraryRecorderEventStreamProcessorBase;

namespace Google.Hpe.Service.AppLibrary.Metrics
{
    // The PackageEventTracker takes a series of install lifecycle events for a game
    // and validates the sequence, reporting failures to a delegate function.
    class PackageEventTracker
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly List<EventWithTrace> _events = new List<EventWithTrace>();
        private readonly string _packageName;
        private readonly ProcessFailureDelegate _processFailure;

        public PackageEventTracker(string packageName, ProcessFailureDelegate processFailure)
        {
            // Both arguments are required; the failure delegate supplies the events returned
            // whenever a rule fails.
            _packageName = packageName.NotNull();
            _processFailure = processFailure.NotNull();
        }

        // The ProcessNextEvent method takes the next event, adds it to the queue,
        // and determines whether it is valid. If a failure is detected, the failure
        // delegate is called and the events it returns are passed back to the caller.
        public IEnumerable<InstallEventProcessingInfo> ProcessNextEvent(
            InstallEventProcessingInfo installEventInfo,
            StackTrace stackTrace)
        {
            if (installEventInfo == null)
            {
                _log.Error($"InstallEventInfo is null");
                return null;
            }
            if (stackTrace == null)
            {
                _log.Error($"StackTrace is null");
                return null;
            }
            // Each tracker holds one package's events; an event for another package is rejected
            // and not stored.
            if (_packageName != installEventInfo.PackageName)
            {
                _log.Error($"Mismatched package name. Expected {_packageName},", $"observed {installEventInfo.PackageName}");
                return null;
            }

            var processingEvent = installEventInfo.EventCode;
            // The event is stored before validation so the failure rules can inspect it as the
            // last event.
            _events.Add(new EventWithTrace(installEventInfo, stackTrace));
            _log.Info($"Processing {processingEvent} for {_packageName} in spot {_events.Count - 1}");

            // processedEvents stays null when the sequence is valid, so callers get null both for
            // valid events and for rejected input.
            if (ProcessEvents(false, out var processedEvents))
            {
                _log.Info($"Valid sequence on next event for {_packageName}:",
                    $"{string.Join(", ", _events.Select(e => e.InstallEventInfo.EventCode))}");
            }

            return processedEvents;
        }

        // Called when the program closes to flush any game sequences that may not have
        // received a terminal event.
        public IEnumerable<InstallEventProcessingInfo> OnShutdown()
        {
            if (ProcessEvents(true, out var processedEvents))
            {
                _log.Info($"Valid sequence on shutdown for {_packageName}:",
                    $"{string.Join(", ", _events.Select(e => e.InstallEventInfo.EventCode))}");
            }

            // Null is mapped to an empty sequence so shutdown callers always get something to
            // enumerate, unlike ProcessNextEvent.
            return processedEvents ?? Enumerable.Empty<InstallEventProcessingInfo>();
        }

        private bool ProcessEvents(bool isShutdown, out IEnumerable<InstallEventProcessingInfo> processedEvents)
        {
            processedEvents = null;
            // With no events there is nothing to check, so an empty tracker counts as valid even
            // on shutdown.
            if (_events.Count == 0) { return true; }

            var lastEvent = _events.Last();
            var packageName = lastEvent.InstallEventInfo.PackageName;
            // The check looks only at the last stored event, so on shutdown a sequence counts as
            // valid whenever it ends in a terminal event; earlier gaps were already reported as
            // each event arrived.
            var lastEventIsTerminal = _installLifecycleTerminalEvents.Contains(_events.Last().InstallEventInfo.EventCode);

            if (isShutdown)
            {
                // On shutdown, we expect the last event stored for a given package
                // to be a terminal event. This catches entire missing game install lifecycles,
                // as well as individual missing sequence events.
                if (!lastEventIsTerminal)
                {
                    _log.Error(
                        $"Expected terminal event for package on shutdown {packageName},",
                        $"but found sequence {PrintSequence()}");
                    var failure = InstallEventSequenceFailureTypeWrapper.Types.InstallEventSequenceFailureType.MissingTerminalEventOnShutdown;
                    processedEvents = _processFailure(failure, lastEvent);
                    return false;
                }
                return true;
            }

            // When a certain number of events have been reached, these rules surface
            // failures in a timely manner. The goal is to ensure these checks occur
            // before a failure can be ruled out by onShutdown().

            if (_events.Count == 1)
            {
                if (_events[0].InstallEventInfo.EventCode != BattlestarEventCode.BssInstallGameAttempt)
                {
                    _log.Error(
                        $"Expected first event for package {packageName} to be BssInstallGameAttempt:", 
                        $"{Environment.NewLine}{TrimStackTrace(lastEvent.StackTrace)}");
                    var failure = InstallEventSequenceFailureTypeWrapper.Types.InstallEventSequenceFailureType.FirstEventNotAttempt;
                    processedEvents = _processFailure(failure, lastEvent);
                    return false;
                } 
                return true;
            }

            // _events.Count > 1

            var previousEventIsTerminal = _installLifecycleTerminalEvents.Contains(_events[_events.Count - 2].InstallEventInfo.EventCode);

            // Only the last two events are compared, so each arrival checks one adjacent pair. Two
            // attempts in a row mean a terminal event is missing; two terminal events in a row
            // mean an attempt is missing. Example: Attempt, End, End fails here as a missing
            // attempt.
            if (lastEventIsTerminal == previousEventIsTerminal)
            {
                if (lastEventIsTerminal)
                {
                    // If the last and penultimate events are both terminal, we miss at least one attempt event in series.
                    _log.Error($"Expected attempt event for package {packageName},",
                        $"but found sequence {PrintSequence()}");
                    var failure = InstallEventSequenceFailureTypeWrapper.Types.InstallEventSequenceFailureType.MissingAttemptEvent;
                    processedEvents = _processFailure(failure, lastEvent);
                }
                else
                {
                    // If the last and penultimate events are both attempts, we miss at least one terminal event in series.
                    _log.Error($"Expected terminal event for package {packageName},",
                        $"but found sequence {PrintSequence()}");
                    var failure = InstallEventSequenceFailureTypeWrapper.Types.InstallEventSequenceFailureType.MissingTerminalEvent;
                    processedEvents = _processFailure(failure, lastEvent);
                }
                // A failure does not remove or reset the stored events, so the next event is again
                // compared with this same last event.
                return false;
            }
            
            // Otherwise the sequence alternates between attempt and terminal events.
            return true;
        }

        private string PrintSequence()
        {
            var all = new StringBuilder();
            all.AppendLine($"of {_events.Count} events:");
            foreach (var eventWithTrace in _events)
            {
                all.AppendLine($"Event: {eventWithTrace.InstallEventInfo.EventCode}");
                if (eventWithTrace.StackTrace != null)
                {
                    all.AppendLine(TrimStackTrace(eventWithTrace.StackTrace));
                    // Traces are cleared once printed, so events already logged in an earlier
                    // failure are later listed without a trace.
                    eventWithTrace.ClearStackTrace();  // Reduce memory after logging it.
                }
                all.AppendLine();
            }
            return all.ToString();
        }
    }
}
