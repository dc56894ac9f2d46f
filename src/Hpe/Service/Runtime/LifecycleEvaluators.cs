/*
 * Decides the runtime's lifecycle stage with a set of evaluator functions that form a state
 * machine. Each evaluator reads the activity state, the current stage, the last host user activity
 * time and the policy, and returns a LifecycleEvaluation. That result either fixes a stage, with a
 * reevaluation time and action flags, or names a NextEvaluator that takes over. The factory
 * methods return closures that capture their arguments, such as whether out-of-band maintenance is
 * still owed or when deep idle began. Every evaluator checks suspension first and critical host
 * free space second, and shared predicates plus Latest/Earliest turn the raw timestamps into those
 * decisions.
 */
using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Google.Hpe.Service.Runtime
{
    /// <summary>
    /// Collection of evaluator functions to evaluate the lifecycle stage based on specific activity and policy state.
    /// </summary>
    public static class LifecycleEvaluators
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Every evaluator has this shape. The factory methods return lambdas of this type, so
        /// parameterized evaluators carry their captured arguments from one evaluation to the next.
        /// </summary>
        internal delegate LifecycleEvaluation LifecycleEvaluator(RuntimeActivityState state,
            RuntimeModuleState.Types.LifecycleStage currentStage,
            DateTimeOffset lastUserActivityDetectedOnHostTimestamp,
            LifecyclePolicy policy);

        /// <summary>
        /// Result of one evaluation. In every branch below that sets NextEvaluator, LifecycleStage,
        /// ReevaluationTime and the action flags keep their defaults, so a non-null NextEvaluator
        /// marks a hand-off rather than a stage decision.
        /// </summary>
        internal class LifecycleEvaluation
        {
            /// <summary>
            /// Gets or sets the <see cref="LifecycleStage"/> for this evaluation
            /// </summary>
            internal RuntimeModuleState.Types.LifecycleStage LifecycleStage { get; set; }

            /// <summary>
            /// Gets or sets the <see cref="LifecycleEvaluator"/> for transitioning the lifecycle stage to the evaluator. 
            /// Defaults to the existing evaluator if not set.
            /// </summary>
            internal LifecycleEvaluator? NextEvaluator { get; set; }

            /// <summary>
            /// Gets or sets the available time for the next lifecycle stage evaluation. This will be set to
            /// <see cref="DateTimeOffset.MaxValue"/> if unused. 
            /// </summary>
            internal DateTimeOffset ReevaluationTime { get; set; } = DateTimeOffset.MaxValue;

            /// <summary>
            /// Gets or sets a flag indicating the runtime should force an immediate phenotype refresh if available.
            /// </summary>
            internal bool ForcePhenotypeRefreshIfAvailable { get; set; }

            /// <summary>
            /// Gets or sets a flag indicating the runtime may proceed with service restart if a new version needed by
            /// for phenotype. Defaults to false.
            /// </summary>
            internal bool AllowServiceRestartForUpdate { get; set; }

            /// <summary>
            /// Gets the map of <see cref="BattlestarEventCode"/> values and their descriptor parameters. When set,
            /// the code and description should be logged using the host telemetry reporter.
            /// </summary>
            internal Dictionary<BattlestarEventCode, int> EventCodes { get; } = new();

            /// <summary>
            /// Add the code and detail descriptor in <see cref="EventCodes"/> to indicate this event code should be
            /// published/logged.
            /// </summary>
            /// <param name="eventCode">The event code to log</param>
            /// <param name="descriptor">The event descriptor to log</param>
            internal void AddEventCode(BattlestarEventCode eventCode, int descriptor = 0)
            {
                // The indexer assignment means adding the same code twice overwrites the
                // descriptor instead of throwing, so the last descriptor wins. Descriptor 1 is
                // used on the idle-maintenance path, 2 on the out-of-band path and 0 for
                // disk-space interruptions.
                EventCodes[eventCode] = descriptor;
            }

            /// <summary>
            /// Gets or sets a flag indicating the emulator should be started if stopped.
            /// </summary>
            internal bool StartEmulator { get; set; }
        }

        /// <summary>
        /// Checks an ordered chain in which the first matching branch decides. The order is
        /// suspension, critical disk, a user who has fully left before idle maintenance, emulator
        /// in use, user active, the idle window, the extended idle window for background installs,
        /// and finally the end of maintenance.
        /// </summary>
        internal static LifecycleEvaluation EvaluateWithUserActive(RuntimeActivityState state,
            RuntimeModuleState.Types.LifecycleStage currentStage,
            DateTimeOffset lastUserActivityDetectedOnHostTimestamp,
            LifecyclePolicy policy)
        {
            var timings = policy.Timings;
            var evaluation = new LifecycleEvaluation();
            // Captures currentStage and evaluation, and records a cancel only when the stage being
            // left is Idle, so leaving any other stage emits nothing.
            void LogMaintenanceCanceledIfNeeded()
            {
                if (currentStage == RuntimeModuleState.Types.LifecycleStage.Idle)
                {
                    evaluation.AddEventCode(BattlestarEventCode.BattlestarIdleCanceled, 1);
                }
            }
            // Records a start only on entry into Idle from another stage, so repeated evaluations
            // that stay in Idle do not emit the event again.
            void LogMaintenanceStartedIfNeeded()
            {
                if (currentStage != RuntimeModuleState.Types.LifecycleStage.Idle)
                {
                    _log.Info($"Marking as idle and beginning maintenance window.");
                    evaluation.AddEventCode(BattlestarEventCode.BattlestarIdleStarted, 1);
                }
            }
            // Suspension is tested before disk space. A suspended service with critical space
            // therefore goes to the suspended evaluator, which forwards to the disabled evaluator
            // once it resumes.
            if (state.ServiceActivity.Suspended)
            {
                evaluation.NextEvaluator = CreateSuspendedEvaluator();
                LogMaintenanceCanceledIfNeeded();
            }
            else if (state.ServiceActivity.HostFreeSpaceLevelCritical)
            {
                // Passing true makes the disabled evaluator route to out-of-band maintenance once
                // disk space recovers, if the client is not running by then.
                evaluation.NextEvaluator = CreateEvaluateWithDisabled(true);
                LogMaintenanceCanceledIfNeeded();
            }
            else if (!timings.WithinServiceStartingWindow(state.ServiceActivity.StartedTimestamp)
                  && !IsActiveAppSession(state)
                  && !IsRecentAppSessionWithinDelay(state, timings)
                  && !state.AppLibraryActivity.ActiveUserInitiatedAppModifications
                  && !IsRecentUserInitiatedAppInstallWithinDelay(state, timings)
                  && !state.ClientActivity.Running
                  && !timings.WithinClientChangeWindow(state.ClientActivity.StoppedTimestamp)
                  && !IsEmulatorStarting(state))
            {
                // Reached only when all eight conditions above are false: no service-start window,
                // session, recent session, user install, recent install, running client, client
                // change window or starting emulator. The idle maintenance window was never
                // reached, so maintenance must happen out of band.
                if (policy.IsDeepIdleAllowed)
                {
                    _log.Info($"Application entering deep idle without performing maintenance. Out-of-band",
                        $"maintenance will be performed when possible.");
                    // forcedDeepIdle is true so that, when deep idle times out, that evaluator
                    // moves to the out-of-band maintenance evaluator instead of the plain inactive
                    // one.
                    evaluation.NextEvaluator = CreateEvaluateWithDeepIdle(timings.UtcNow, true);
                    evaluation.AddEventCode(BattlestarEventCode.BattlestarDeepIdleStarted);
                }
                else
                {
                    _log.Info($"Application inactive without performing maintenance. Out-of-band",
                        $"maintenance will be performed when possible.");
                    // Uses the default outOfBandMaintenanceTime, which is DateTimeOffset.MinValue,
                    // so that evaluator measures its maintenance window from the emulator boot
                    // time alone.
                    evaluation.NextEvaluator = CreateUserInactiveAndOutOfBandMaintenanceNeededEvaluator();
                    evaluation.AddEventCode(BattlestarEventCode.BattlestarIdleInterrupted);
                }
                LogMaintenanceCanceledIfNeeded();
            }
            else if (IsEmulatorStarting(state) || IsActiveAppSession(state))
            {
                // Also reached when the emulator is starting and a service-start or client window
                // kept the previous branch from matching. No reevaluation time is set, so this
                // stage holds until some other trigger causes a new evaluation.
                _log.Info($"Emulator booting or active gameplay so consider emulator in use.");
                evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.EmulatorInUse;
                LogMaintenanceCanceledIfNeeded();
            }
            else if (IsRecentAppSessionWithinDelay(state, timings))
            {
                _log.Info($"Recent active gameplay so consider emulator in use.");
                evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.EmulatorInUse;
                // Unlike the boot branch below, this time is not passed through
                // GetActiveReevaluationTime, so the service-start and client change windows do not
                // pull it earlier.
                evaluation.ReevaluationTime =
                    timings.ReevaluateEmulatorInUseStageAfterUseOffset(state.AppSessionActivity.LastAppSessionTimestamp);
            }
            else if (IsEmulatorBootedWithinDelay(state, timings))
            {
                _log.Info($"Recent emulator boot so consider emulator in use.");
                evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.EmulatorInUse;
                // GetActiveReevaluationTime may return an earlier time if a service-start or
                // client change window closes before the boot-based offset.
                evaluation.ReevaluationTime = GetActiveReevaluationTime(state, timings,
                    timings.ReevaluateEmulatorInUseStageAfterBootedOffset(state.EmulatorActivity.BootedTimestamp));
            }
            else if (state.AppLibraryActivity.ActiveUserInitiatedAppModifications)
            {
                _log.Info($"Active user-initiated install ongoing so consider user active.");
                evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.UserActive;
                // An ongoing user-initiated modification keeps the user active with no
                // reevaluation time set.
                LogMaintenanceCanceledIfNeeded();
            }
            else if (IsRecentUserInitiatedAppInstallWithinDelay(state, timings))
            {
                _log.Info($"User-initiated install recently completed so consider user active.");
                evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.UserActive;
                evaluation.ReevaluationTime = GetActiveReevaluationTime(state, timings,
                    timings.ReevaluateRecentAppInstallOffset(state.AppLibraryActivity.LastAppModificationTimestamp));
                LogMaintenanceCanceledIfNeeded();
            }
            else if (IsUserActiveWithinWindow(state, timings, timings.WithinActiveOtherStageWindow))
            {
                // The active-other window is tested before the idle window. A user inside both is
                // therefore UserActive, and reaching the Idle branch below means the active-other
                // window has already passed.
                _log.Info($"User was recently active so consider user active.");
                evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.UserActive;
                evaluation.ReevaluationTime = GetActiveReevaluationTime(state, timings,
                    timings.ReevaluateActiveOtherStageOffset(GetLastUserActivityInAppTimestamp(state)));
                LogMaintenanceCanceledIfNeeded();
            }
            else if (IsUserActiveWithinWindow(state, timings, timings.WithinIdleStageWindow))
            {
                // This is the marker transition onto the path of user inactivity & idle maintenance.
                _log.Info($"No recent user activity so consider user idle.");
                // Idle is the stage in which maintenance runs while the user is away. Its
                // reevaluation time is anchored on the latest in-app activity timestamp.
                evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.Idle;
                evaluation.ReevaluationTime =
                    timings.ReevaluateIdleStageOffset(GetLastUserActivityInAppTimestamp(state));
                LogMaintenanceStartedIfNeeded();
            }
            else if (state.EmulatorActivity.ActiveAppModifications &&
                IsUserActiveWithinWindow(state, timings, timings.WithinMaxIdleStageWindow))
            {
                // This is another entry route onto the path of user inactivity & idle maintenance.
                _log.Info($"Active background installs ongoing so consider user idle.");
                // Background installs in the emulator stretch Idle from the idle window out to the
                // max idle window. Without active modifications, the evaluation falls through to
                // completion as soon as the idle window ends.
                evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.Idle;
                LogMaintenanceStartedIfNeeded();
                evaluation.ReevaluationTime =
                    timings.ReevaluateMaxIdleStageOffset(GetLastUserActivityInAppTimestamp(state));
            }
            else
            {
                // This is the marker transition off the path of user inactivity & idle maintenance.
                if (policy.IsDeepIdleAllowed)
                {
                    _log.Info($"Maintenance window is complete/timed out so transition to deep idle.");
                    // forcedDeepIdle is false because maintenance already ran in Idle, so deep
                    // idle later times out to the plain inactive evaluator.
                    evaluation.NextEvaluator = CreateEvaluateWithDeepIdle(timings.UtcNow, false);
                }
                else
                {
                    _log.Info($"Maintenance window is complete/timed out so marking as inactive.");
                    evaluation.NextEvaluator = EvaluateWithUserInactive;
                }
                // Chooses the with-update code when background modifications were still active at
                // the moment the window closed. Descriptor 1 ties it to idle-path maintenance.
                var eventCode = state.EmulatorActivity.ActiveAppModifications
                    ? BattlestarEventCode.BattlestarIdleCompletedWithUpdate
                    : BattlestarEventCode.BattlestarIdleCompleted;
                evaluation.AddEventCode(eventCode, 1);
            }
            return evaluation;
        }

        /// <summary>
        /// Handles the inactive phase. A running client alone does not bring the user back; it must
        /// also show activity inside the idle window. A starting emulator or an active session
        /// always returns control to EvaluateWithUserActive.
        /// </summary>
        internal static LifecycleEvaluation EvaluateWithUserInactive(RuntimeActivityState state,
            RuntimeModuleState.Types.LifecycleStage currentStage,
            DateTimeOffset lastUserActivityDetectedOnHostTimestamp,
            LifecyclePolicy policy)
        {
            var timings = policy.Timings;
            var evaluation = new LifecycleEvaluation();
            if (state.ServiceActivity.Suspended)
            {
                evaluation.NextEvaluator = CreateSuspendedEvaluator();
            }
            else if (state.ServiceActivity.HostFreeSpaceLevelCritical)
            {
                // No argument is passed, so after disk space recovers the disabled evaluator goes
                // to EvaluateWithUserActive rather than owing out-of-band maintenance.
                evaluation.NextEvaluator = CreateEvaluateWithDisabled();
            }
            else if (IsEmulatorStarting(state) || IsActiveAppSession(state) ||
                (state.ClientActivity.Running && IsUserActiveWithinWindow(state, timings, timings.WithinIdleStageWindow)))
            {
                // The emulator is starting or there's an active play window again (or its an out-of-plan start)
                // so transition back to normal state.
                _log.Info($"Detected user activity so transitioning back to active again.");
                evaluation.NextEvaluator = EvaluateWithUserActive;
            }
            else
            {
                // There's no activity and the timeout for opportunistic maintenance has passed, continue to the next
                // sleep window of inactive maintenance so it continues to run if possible or schedules maintenance.
                evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.Inactive;
                // Every inactive evaluation asks for a phenotype refresh, so pending configuration
                // is picked up while nobody is using the emulator.
                evaluation.ForcePhenotypeRefreshIfAvailable = true;
                // A restart for an update is blocked while the service is still inside its restart
                // cooldown window after starting.
                var allowServiceUpdate = !timings.WithinServiceRestartCooldownWindow(state.ServiceActivity.StartedTimestamp);
                evaluation.AllowServiceRestartForUpdate = allowServiceUpdate;
                // The reevaluation time is the earlier of the phenotype snapshot offset and, only
                // while restarts are blocked, the time restarts become allowed. For example, a
                // snapshot at +30 minutes and restarts allowed at +10 minutes give +10, so the
                // restart flag flips on without waiting for the snapshot.
                var earliestEvaluationTime = timings.ReevaluatePhenotypeSnapshotOffset();
                if (!allowServiceUpdate)
                {
                    var serviceRestartEvaluationTime = timings.ReevaluateAllowRestartForUpdateOffset();
                    if (serviceRestartEvaluationTime < earliestEvaluationTime)
                    {
                        earliestEvaluationTime = serviceRestartEvaluationTime;
                    }
                }
                evaluation.ReevaluationTime = earliestEvaluationTime;
            }
            return evaluation;
        }

        /// <summary>
        /// Drives out-of-band maintenance as a sequence. OutOfBandMaintenanceRequired with
        /// StartEmulator set is followed by EmulatorInUse while the emulator starts, then
        /// Maintenance once it has booted, and then a return to EvaluateWithUserInactive.
        /// outOfBandMaintenanceTime is captured so the window can start no earlier than that
        /// instant.
        /// </summary>
        internal static LifecycleEvaluator CreateUserInactiveAndOutOfBandMaintenanceNeededEvaluator(
            DateTimeOffset outOfBandMaintenanceTime = default)
        {
            return (state, currentStage, lastUserActivityDetectedOnHostTimestamp, policy) =>
            {
                var timings = policy.Timings;
                var evaluation = new LifecycleEvaluation();
                // The newest of eight activity sources, including the host-level timestamp passed
                // in. It is used only for the delay that lets a user finish before the emulator is
                // started.
                var lastActivityTimestamp = Latest(
                    lastUserActivityDetectedOnHostTimestamp,
                    state.ClientActivity.LastUserActivityTimestamp,
                    state.ClientActivity.StoppedTimestamp,
                    state.AppLibraryActivity.LastAppModificationTimestamp,
                    state.AppSessionActivity.LastAppSessionTimestamp,
                    state.MiscModuleActivity.LastUserActivityTimestamp,
                    state.ServiceActivity.StartedTimestamp,
                    state.ServiceActivity.ResumedTimestamp);
                // The window is anchored on whichever comes later. For example, if deep idle ended
                // at 02:00 and the emulator booted at 21:00 the previous evening, the window runs
                // from 02:00; if the emulator then boots at 02:05, it runs from 02:05.
                var emulatorMaintenanceTimestamp = Latest(
                    outOfBandMaintenanceTime,
                    state.EmulatorActivity.BootedTimestamp);
                // Passing true makes the suspended evaluator return here after resuming, so the
                // owed maintenance is not lost.
                if (state.ServiceActivity.Suspended)
                {
                    // Service is suspended so wait but don't interrupt out-of-band maintenance.
                    evaluation.NextEvaluator = CreateSuspendedEvaluator(true);
                    LogOutOfBandMaintenanceCancelledIfNeeded();
                }
                else if (state.ServiceActivity.HostFreeSpaceLevelCritical)
                {
                    // Service disabled it so wait but don't interrupt out-of-band maintenance.
                    evaluation.NextEvaluator = CreateEvaluateWithDisabled(true);
                    LogOutOfBandMaintenanceCancelledIfNeeded();
                }
                else if (IsActiveAppSession(state) ||
                    state.ClientActivity.Running)
                {
                    // There's an active play window again (or its an out-of-plan start) so transition back to normal
                    // state if not already logically caught up because maintenance got interrupted.
                    _log.Info($"Detected user activity so transitioning back to active.");
                    // Any active session or running client ends out-of-band handling. It is only
                    // recorded as canceled if maintenance had actually begun.
                    evaluation.NextEvaluator = EvaluateWithUserActive;
                    LogOutOfBandMaintenanceCancelledIfNeeded();
                }
                else if (timings.WithinDelayForOutOfBandMaintenanceWindow(lastActivityTimestamp)
                      && currentStage != RuntimeModuleState.Types.LifecycleStage.Maintenance)
                {
                    // Timeout for opportunistic maintenance hasn't happened yet so remain in out-of-band maintenance
                    // required stage and give user more time to finish playing before starting emulator for
                    // out-of-band maintenance.
                    _log.Info($"Not starting out-of-band maintenance yet due to recent user activity");
                    // Skipped once the stage is Maintenance, so activity timestamps that change
                    // during maintenance, such as LastAppModificationTimestamp, cannot push it
                    // back to the required stage.
                    evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.OutOfBandMaintenanceRequired;
                    evaluation.ReevaluationTime =
                        timings.ReevaluateAfterDelayForOutOfBandMaintenanceOffset(lastActivityTimestamp);
                    // Refreshing during this wait means a newer configuration can be in place
                    // before the emulator is started for maintenance.
                    evaluation.ForcePhenotypeRefreshIfAvailable = true;
                }
                else if (IsEmulatorStarting(state))
                {
                    // The emulator is in the starting stage but hasn't booted yet so give it more time in this stage
                    // if it doesn't get to healthy running and booted.
                    evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.EmulatorInUse;
                }
                else if (IsEmulatorBooted(state) &&
                       timings.WithinOutOfBandMaintenanceWindow(emulatorMaintenanceTimestamp))
                {
                    // The emulator's booted and running so stay in out-of-band maintenance until either maintenance is
                    // complete and the window is closed or the window times out.
                    evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.Maintenance;
                    // This stays Maintenance until the window anchored on
                    // emulatorMaintenanceTimestamp closes, after which the install-window branch
                    // or the completion branch takes over.
                    evaluation.ReevaluationTime =
                        timings.ReevaluateAfterOutOfBandMaintenanceOffset(emulatorMaintenanceTimestamp);
                    // The start event, descriptor 2, is recorded only on the first evaluation in
                    // Maintenance and not on each repeat.
                    if (currentStage != RuntimeModuleState.Types.LifecycleStage.Maintenance)
                    {
                        // Log as started out-of-band maintenance since the maintenance window just started.
                        _log.Info($"Beginning out-of-band maintenance.");
                        evaluation.AddEventCode(BattlestarEventCode.BattlestarIdleStarted, 2);
                    }
                }
                else if (IsEmulatorBooted(state) && state.EmulatorActivity.ActiveAppModifications &&
                    timings.WithinOutOfBandMaintenanceInstallWindow(emulatorMaintenanceTimestamp))
                {
                    // The emulator is booted and may be doing background installs so extend the out-of-band
                    // maintenance state.
                    evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.Maintenance;
                    // Reached only after the main maintenance window has closed. It extends
                    // Maintenance only while modifications are active, and it records no new start
                    // event.
                    evaluation.ReevaluationTime =
                        timings.ReevaluateAfterOutOfBandMaintenanceInstallOffset(emulatorMaintenanceTimestamp);
                }
                else if (IsEmulatorBooted(state))
                {
                    // Out-of-band maintenance window timing out or completed so transition back to inactive state if
                    // possible (the emulator's not starting and needed for user activity).
                    _log.Info($"Out-of-band maintenance complete.");
                    // The emulator stays booted here. The hand-off only changes the evaluator, so
                    // the next inactive evaluation decides what happens from there.
                    evaluation.NextEvaluator = EvaluateWithUserInactive;
                    var eventCode = state.EmulatorActivity.ActiveAppModifications
                        ? BattlestarEventCode.BattlestarIdleCompletedWithUpdate
                        : BattlestarEventCode.BattlestarIdleCompleted;
                    evaluation.AddEventCode(eventCode, 2);
                }
                else
                {
                    // The emulator is not both healthy and booted. A prior EmulatorInUse or
                    // Maintenance stage means it stopped after a start was requested or during
                    // maintenance, so a failure is recorded rather than requesting another start
                    // in a loop.
                    if (currentStage == RuntimeModuleState.Types.LifecycleStage.EmulatorInUse ||
                        currentStage == RuntimeModuleState.Types.LifecycleStage.Maintenance)
                    {
                        // The emulator was stopped while waiting for it to start or while doing out-of-band
                        // maintenance so fix this by resetting this to the inactive system state.
                        _log.Info($"Unable to start the emulator for out-of-band maintenance.");
                        evaluation.AddEventCode(BattlestarEventCode.BattlestarIdleEmulatorStartFailed, 2);
                        evaluation.NextEvaluator = EvaluateWithUserInactive;
                    }
                    else
                    {
                        // Emulator isn't booted so request the emulator be started. Once the emulator's booted and the
                        // maintenance window's started then it'll be a simple process of watching for the window to
                        // time out or for maintenance to be complete.
                        _log.Info($"Starting the emulator for out-of-band maintenance.");
                        // The first pass through this branch, with the emulator down and no start
                        // yet attempted, requests a start. The next evaluation should then see it
                        // starting, which yields EmulatorInUse.
                        evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.OutOfBandMaintenanceRequired;
                        evaluation.StartEmulator = true;
                    }
                }
                return evaluation;

                // Declared after the return, which C# allows for local functions. It captures this
                // invocation's evaluation and currentStage, and records a cancel only when
                // maintenance was under way.
                void LogOutOfBandMaintenanceCancelledIfNeeded()
                {
                    if (currentStage == RuntimeModuleState.Types.LifecycleStage.Maintenance)
                    {
                        evaluation.AddEventCode(BattlestarEventCode.BattlestarIdleCanceled, 2);
                    }
                }
            };
        }

        /// <summary>
        /// Keeps the emulator disabled while host free space is critical. isOobMaintenanceRequired
        /// is captured so recovery can resume owed out-of-band maintenance.
        /// </summary>
        internal static LifecycleEvaluator CreateEvaluateWithDisabled(bool isOobMaintenanceRequired = false)
        {
            return (state, currentStage, lastUserActivityDetectedOnHostTimestamp, policy) =>
            {
                var evaluation = new LifecycleEvaluation();
                if (state.ServiceActivity.Suspended)
                {
                    // The service needs to remain suspended but the emulator can safely remain running if it is out.
                    evaluation.NextEvaluator = CreateSuspendedEvaluator(isOobMaintenanceRequired);
                }
                else if (state.ServiceActivity.HostFreeSpaceLevelCritical)
                {
                    _log.Info($"Host disk is out of sufficient free space. Emulator is disabled.");
                    // The interruption, descriptor 0, is recorded only on the transition into
                    // Disabled, so repeated evaluations in Disabled emit nothing.
                    if (currentStage != RuntimeModuleState.Types.LifecycleStage.Disabled)
                    {
                        // Log as interrupted since the emulator must be stopped but only if the current stage wasn't
                        // disabled.
                        evaluation.AddEventCode(BattlestarEventCode.BattlestarIdleInterrupted, 0);
                    }
                    evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.Disabled;
                }
                else if (!state.ClientActivity.Running && isOobMaintenanceRequired)
                {
                    // Owed maintenance resumes only if the client is not running. With a running
                    // client the flag is dropped and normal active evaluation takes over.
                    _log.Info($"Host disk has sufficient free space. Out-of-band maintenance will be performed",
                        $"when possible.");
                    evaluation.NextEvaluator = CreateUserInactiveAndOutOfBandMaintenanceNeededEvaluator();
                }
                else
                {
                    _log.Info($"Host disk has sufficient free space. Resuming normal lifecycle management.");
                    evaluation.NextEvaluator = EvaluateWithUserActive;
                }
                return evaluation;
            };
        }

        /// <summary>
        /// While suspended it reports the current stage unchanged, so the stage is frozen. On
        /// resume it routes by disk space first, then by whether the emulator or client is running.
        /// </summary>
        internal static LifecycleEvaluator CreateSuspendedEvaluator(bool isOobMaintenanceRequired = false)
        {
            return (state, currentStage, lastUserActivityDetectedOnHostTimestamp, policy) =>
            {
                var evaluation = new LifecycleEvaluation();
                if (state.ServiceActivity.Suspended)
                {
                    _log.Info($"Service suspended so remaining in {currentStage}");
                    // Echoing currentStage means whatever stage was active when the suspension
                    // began is reported for its whole length.
                    evaluation.LifecycleStage = currentStage;
                }
                else if (state.ServiceActivity.HostFreeSpaceLevelCritical)
                {
                    _log.Info($"Service no longer suspended, transitioning back to disabled evaluation.");
                    // The flag is passed on, so owed out-of-band maintenance survives a suspension
                    // followed by a disk-space problem.
                    evaluation.NextEvaluator = CreateEvaluateWithDisabled(isOobMaintenanceRequired);
                }
                else if (!state.EmulatorActivity.RunningHealthy && !state.ClientActivity.Running)
                {
                    _log.Info($"Service no longer suspended, transitioning back to inactive evaluation.");
                    // An unhealthy emulator with no client is treated as inactive, and owed
                    // maintenance resumes through the out-of-band evaluator.
                    evaluation.NextEvaluator = isOobMaintenanceRequired ?
                        CreateUserInactiveAndOutOfBandMaintenanceNeededEvaluator() : EvaluateWithUserInactive;
                }
                else
                {
                    _log.Info($"Service no longer suspended, transitioning back to active evaluation.");
                    evaluation.NextEvaluator = EvaluateWithUserActive;
                }
                return evaluation;
            };
        }

        /// <summary>
        /// evaluationTime is the moment deep idle began, since both callers pass timings.UtcNow.
        /// forcedDeepIdle records whether idle maintenance was skipped, which decides where the
        /// timeout leads.
        /// </summary>
        internal static LifecycleEvaluator CreateEvaluateWithDeepIdle(DateTimeOffset evaluationTime, bool forcedDeepIdle)
        {
            return (RuntimeActivityState state,
                RuntimeModuleState.Types.LifecycleStage currentStage,
                DateTimeOffset lastUserActivityDetectedOnHostTimestamp,
                LifecyclePolicy policy) =>
            {
                var timings = policy.Timings;
                var evaluation = new LifecycleEvaluation();
                if (state.ServiceActivity.Suspended)
                {
                    evaluation.NextEvaluator = CreateSuspendedEvaluator();
                }
                else if (state.ServiceActivity.HostFreeSpaceLevelCritical)
                {
                    evaluation.NextEvaluator = CreateEvaluateWithDisabled();
                }
                else if (IsUserActiveWithinWindow(state, timings,
                    timestamp => timestamp > evaluationTime))
                {
                    // The window predicate here is simply 'after evaluationTime', so any activity
                    // timestamp newer than the start of deep idle wakes it, however recent the
                    // rest of the state is.
                    _log.Info($"User activity detected, transitioning back to active evaluation.");
                    evaluation.NextEvaluator = EvaluateWithUserActive;
                }
                else if (timings.WithinDeepIdleStageWindow(evaluationTime))
                {
                    evaluation.LifecycleStage = RuntimeModuleState.Types.LifecycleStage.DeepIdle;
                    // Reevaluation is scheduled for the end of the deep idle window, so the next
                    // evaluation reaches the timeout branch.
                    evaluation.ReevaluationTime =
                        timings.ReevaluateInactiveAfterDeepIdleWindow(evaluationTime);
                }
                else
                {
                    _log.Info($"Deep idle timeout complete, transitioning to an inactive stage");
                    // Forced deep idle still owes maintenance. It is anchored at the current time,
                    // so the out-of-band window starts no earlier than the end of deep idle.
                    evaluation.NextEvaluator = forcedDeepIdle ?
                        CreateUserInactiveAndOutOfBandMaintenanceNeededEvaluator(timings.UtcNow) :
                        EvaluateWithUserInactive;
                }
                return evaluation;
            };
        }

        /// <summary>
        /// Takes the earliest of the default time, the end of the service-start window and the end
        /// of the client change window. A window only counts if the state is currently inside it.
        /// For example, a default of 10:30 with a start window ending at 10:05 and no client change
        /// gives 10:05.
        /// </summary>
        private static DateTimeOffset GetActiveReevaluationTime(RuntimeActivityState state,
            LifecycleTimings timings,
            DateTimeOffset defaultReevaluationTime)
        {
            // The client change window is measured from the later of the last launch and the last
            // stop, so either event restarts it.
            var lastClientActivityTime = Latest(
                state.ClientActivity.LastUserLaunchTimestamp,
                state.ClientActivity.StoppedTimestamp);
            return Earliest(defaultReevaluationTime,
                timings.WithinServiceStartingWindow(state.ServiceActivity.StartedTimestamp) ?
                    timings.ReevaluateAfterServiceStartingWindow(state.ServiceActivity.StartedTimestamp) : DateTimeOffset.MaxValue,
                timings.WithinClientChangeWindow(lastClientActivityTime) ?
                    timings.ReevaluateAfterClientChangeWindow(lastClientActivityTime) : DateTimeOffset.MaxValue);
        }

        /// <summary>
        /// Starting means healthy but not yet booted, and booted means healthy and booted. When the
        /// emulator is not healthy both helpers are false.
        /// </summary>
        private static bool IsEmulatorStarting(RuntimeActivityState runtimeActivityState)
        {
            return runtimeActivityState.EmulatorActivity.RunningHealthy &&
                !runtimeActivityState.EmulatorActivity.Booted;
        }

        private static bool IsEmulatorBooted(RuntimeActivityState runtimeActivityState)
        {
            return runtimeActivityState.EmulatorActivity.RunningHealthy &&
                runtimeActivityState.EmulatorActivity.Booted;
        }

        private static bool IsActiveAppSession(RuntimeActivityState runtimeActivityState)
        {
            // Requires a healthy emulator, so a session flag left set while the emulator is down
            // is not treated as active.
            return runtimeActivityState.EmulatorActivity.RunningHealthy &&
                runtimeActivityState.AppSessionActivity.ActiveAppSession;
        }

        private static bool IsEmulatorBootedWithinDelay(RuntimeActivityState runtimeActivityState,
            LifecycleTimings timings)
        {
            return IsEmulatorBooted(runtimeActivityState) &&
                timings.WithinEmulatorInUseStageAfterBootedWindow(runtimeActivityState.EmulatorActivity.BootedTimestamp);
        }

        /// <summary>
        /// Only counts when no session is active, so an active session is handled by its own branch
        /// and does not receive this reevaluation time.
        /// </summary>
        private static bool IsRecentAppSessionWithinDelay(RuntimeActivityState runtimeActivityState,
            LifecycleTimings timings)
        {
            return IsEmulatorBooted(runtimeActivityState) &&
                !runtimeActivityState.AppSessionActivity.ActiveAppSession &&
                timings.WithinEmulatorInUseStageAfterUseWindow(
                    runtimeActivityState.AppSessionActivity.LastAppSessionTimestamp);
        }

        private static bool IsRecentUserInitiatedAppInstallWithinDelay(RuntimeActivityState runtimeActivityState,
            LifecycleTimings timings)
        {
            // Mirrors the recent-session check. A finished user-initiated modification keeps the
            // user active for a while, but only while the emulator is booted.
            return IsEmulatorBooted(runtimeActivityState) &&
                !runtimeActivityState.AppLibraryActivity.ActiveUserInitiatedAppModifications &&
                timings.WithinUserInitiatedAppInstallWindow(
                    runtimeActivityState.AppLibraryActivity.LastAppModificationTimestamp);
        }

        /// <summary>
        /// The user counts as active if the client, the service-level sources or the booted
        /// emulator shows a timestamp accepted by the supplied window predicate. That predicate is
        /// either a timings window or the deep-idle 'after start' lambda.
        /// </summary>
        private static bool IsUserActiveWithinWindow(RuntimeActivityState runtimeActivityState,
            LifecycleTimings timings,
            Func<DateTimeOffset, bool> withinWindow)
        {
            return IsUserActiveInClientWithinDelay(runtimeActivityState.ClientActivity, timings, withinWindow) ||
                IsUserActiveInServiceWithinDelay(runtimeActivityState, withinWindow) ||
                IsUserActiveInEmulatorWithinDelay(runtimeActivityState, withinWindow);
        }

        private static bool IsUserActiveInClientWithinDelay(ClientActivityState state,
            LifecycleTimings timings,
            Func<DateTimeOffset, bool> withinWindow)
        {
            // A recent client timestamp counts only together with one of three conditions: a
            // running, visible window; a client that stopped within the change window; or a
            // running client launched within the change window. A hidden running client with old
            // launch activity is not active.
            var inClientActivityTimestamp = Latest(state.LastUserLaunchTimestamp, state.LastUserActivityTimestamp);
            return withinWindow(inClientActivityTimestamp) &&
                ((state.Running && state.Visibility == WindowState.Types.Visibility.Visible) ||
                (!state.Running && timings.WithinClientChangeWindow(state.StoppedTimestamp)) ||
                (state.Running && timings.WithinClientChangeWindow(state.LastUserLaunchTimestamp)));
        }

        private static bool IsUserActiveInServiceWithinDelay(RuntimeActivityState state,
            Func<DateTimeOffset, bool> withinWindow)
        {
            // Service start and resume times count as user activity, so restarting or resuming the
            // service restarts the activity windows.
            return withinWindow(state.MiscModuleActivity.LastUserActivityTimestamp) ||
                withinWindow(state.ServiceActivity.StartedTimestamp) ||
                withinWindow(state.ServiceActivity.ResumedTimestamp);
        }

        private static bool IsUserActiveInEmulatorWithinDelay(RuntimeActivityState state,
            Func<DateTimeOffset, bool> withinWindow)
        {
            // Emulator timestamps count only while it is healthy and booted, so old boot or
            // session times are ignored once the emulator stops.
            return state.EmulatorActivity.RunningHealthy && state.EmulatorActivity.Booted &&
                (withinWindow(state.EmulatorActivity.BootedTimestamp) ||
                withinWindow(state.AppSessionActivity.LastAppSessionTimestamp) ||
                withinWindow(state.AppLibraryActivity.LastAppModificationTimestamp));
        }

        /// <summary>
        /// The anchor for the active-other, idle and max-idle reevaluation offsets. Unlike the
        /// out-of-band list, it leaves out the host-level timestamp and the client stop time.
        /// </summary>
        private static DateTimeOffset GetLastUserActivityInAppTimestamp(RuntimeActivityState state)
        {
            return Latest(
                state.ClientActivity.LastUserLaunchTimestamp,
                state.ClientActivity.LastUserActivityTimestamp,
                state.MiscModuleActivity.LastUserActivityTimestamp,
                state.ServiceActivity.StartedTimestamp,
                state.ServiceActivity.ResumedTimestamp,
                state.EmulatorActivity.BootedTimestamp,
                state.AppSessionActivity.LastAppSessionTimestamp,
                state.AppLibraryActivity.LastAppModificationTimestamp);
        }

        /// <summary>
        /// Max over DateTimeOffset compares UTC instants. An empty array would throw, but every
        /// caller here passes at least two values.
        /// </summary>
        private static DateTimeOffset Latest(params DateTimeOffset[] timestamps)
        {
            return timestamps.Max();
        }

        /// <summary>
        /// Min has the same empty-input rule. The DateTimeOffset.MaxValue entries passed in by
        /// GetActiveReevaluationTime never win unless every value is MaxValue.
        /// </summary>
        private static DateTimeOffset Earliest(params DateTimeOffset[] timestamps)
        {
            return timestamps.Min();
        }
    }
}
