/*
 * Adjusts the emulator's guest memory size at runtime in response to memory pressure. The
 * constructor caps the maximum at the smaller of the configured maximum and host RAM minus a 512
 * MB buffer. It checks the chunk sizes and starts a background loop that installs an LMKD hook and
 * consumes emulator state changes until the token is cancelled. Pressure arrives either as
 * trim-level events in that state or as LMKD callbacks, and only one source is acted on at a time.
 * Both paths end in TryExpandMemory, which raises MemoryRecommendationChanged with the current
 * allocation plus one pressure chunk. Minimum memory mode lowers the baseline recommendation and
 * pauses state processing, and shared fields are guarded by _mutex.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.KiwiEmulator.Lmkd;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using MemoryAllocationChangeSource =
    Google.Play.Games.Metrics.MemoryAllocationDetails.Types.MemoryAllocationChangeSource;
using MemoryPressureLevel = Google.Play.Games.Metrics.MemoryAllocationDetails.Types.MemoryPressureLevel;
using MemoryAllocationSkipReason = Google.Play.Games.Metrics.MemoryAllocationDetails.Types.MemoryAllocationSkipReason;
using TrimLevel = Google.Hpe.Service.V1.MemoryPressureEvent.Types.TrimLevel;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// A KiwiEmulatorMemoryPolicy that dynamically adjusts memory allocations based on reported memory pressure.
    /// </summary>
    public class DynamicKiwiEmulatorMemoryPolicy : KiwiEmulatorMemoryPolicyBase, IDynamicKiwiEmulatorMemoryPolicyTestInterface
    {
        /// <summary>
        /// Subtracted from host RAM when computing the maximum guest size; for example, with a
        /// configured maximum of 8192 MB on an 8192 MB host, the cap becomes min(8192, 7680) = 7680
        /// MB.
        /// </summary>
        private const int PhysicalRamBufferMb = 512;
        /// <summary>
        /// Sentinel reported as LastLmkdOomScore in metrics until a real score has been stored.
        /// </summary>
        private const int UndefinedOomScore = -100000;

        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Any trim events below Running Critical (higher severity) are ignored.
        /// </summary>
        private static readonly List<TrimLevel> _trimLevels = new()
            { TrimLevel.RunningCritical, TrimLevel.RunningLow, TrimLevel.RunningModerate };

        /// <summary>
        /// Provides host RAM figures, both for the constructor's cap and for each
        /// MemoryRecommendation snapshot.
        /// </summary>
        private readonly IHardwareProvider _hardwareProvider;
        private readonly ILmkdCommUnit _lmkdCommUnit;
        private readonly IStateObservable<KiwiEmulatorState> _kiwiEmulatorState;
        /// <summary>
        /// When set, GetMemoryRecommendation returns without a recommended size if available RAM
        /// cannot hold the required size plus the minimum buffer.
        /// </summary>
        private readonly bool _restrictDecisionsToAvailableMemory;
        private readonly int _minimumRamAllocationMb;
        private readonly bool _enableMemoryPressureEventThrottling;
        private readonly TimeSpan _memoryPressureEventThrottleTime;
        /// <summary>
        /// Decides whether LMKD signals are used, whether scores are recorded, and whether a
        /// process is killed or kept alive.
        /// </summary>
        private readonly LmkdPolicy _lmkdPolicy;
        private readonly IRecorderLogger _recorderLogger;

        /// <summary>
        /// Guards allocation and recommendation state against concurrent access from the state
        /// loop, the LMKD hook and the minimum-mode calls.
        /// </summary>
        private readonly object _mutex = new();

        /// <summary>
        /// Starts at the required size and is then overwritten with the VM's reported memory size
        /// on each running state; TryExpandMemory adds one pressure chunk to it.
        /// </summary>
        private int _currentRamAllocationMb;

        /// <summary>
        /// Atomic because the LMKD hook writes it before taking _mutex, while metric records read
        /// it under the lock.
        /// </summary>
        private AtomicInteger _lastLmkdOomScore = new()
        {
            Value = UndefinedOomScore
        };

        /// <summary>
        /// Last guest allocation event already logged; used to skip repeats and by
        /// BalloonSynchronized.
        /// </summary>
        private KiwiVmState.Types.MemoryAllocationEvent _lastMemoryAllocationEvent;
        /// <summary>
        /// Last trim event processed; a repeat of it is ignored, and its level is compared against
        /// new events when throttling is off.
        /// </summary>
        private MemoryPressureEvent _lastMemoryPressureEvent;
        private MemoryRecommendation _lastMemoryRecommendation;
        /// <summary>
        /// Recommendation attached to the most recent skipped-expansion metric.
        /// </summary>
        private MemoryRecommendation _skippedMemoryRecommendation;
        /// <summary>
        /// Atomic so that ObserveKiwiEmulatorState and ProcessLmkdEvent can read it without holding
        /// _mutex.
        /// </summary>
        private AtomicBoolean _isMinimumMemoryMode = new();
        /// <summary>
        /// Starts at MinValue so the first pressure event is never throttled.
        /// </summary>
        private DateTimeOffset _throttleUntil = DateTimeOffset.MinValue;

        static DynamicKiwiEmulatorMemoryPolicy()
        {
            MemoryRecommendation.AddLogFormatHandler(_log);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicKiwiEmulatorMemoryPolicy"/> class.
        /// </summary>
        /// <param name="hardwareProvider">Hardware provider.</param>
        /// <param name="lmkdCommUnit">Commander for try-release LMKD.</param>
        /// <param name="kiwiEmulatorState">Kiwi emulator observable state.</param>
        /// <param name="recorderLogger">Recorder logger.</param>
        /// <param name="memoryConfiguration">Emulator memory configuration.</param>
        /// <param name="kiwiProcessInvalidationToken">
        /// Token source for when the kiwi process fully exits, releasing any handles to it.
        /// </param>
        public DynamicKiwiEmulatorMemoryPolicy(
            IHardwareProvider hardwareProvider,
            ILmkdCommUnit lmkdCommUnit,
            IStateObservable<KiwiEmulatorState> kiwiEmulatorState,
            IRecorderLogger recorderLogger,
            KiwiEmulatorMemoryConfiguration memoryConfiguration,
            CancellationToken kiwiProcessInvalidationToken)
            : base(
                Math.Min(memoryConfiguration.MaximumGuestMemoryMb,
                    hardwareProvider.RamSizeMb - PhysicalRamBufferMb),
                memoryConfiguration.RequiredGuestRamMb)
        {
            // Every dependency is captured before the chunk checks below and before the background
            // loop starts.
            _hardwareProvider = Require.NotNull(hardwareProvider);
            _lmkdCommUnit = Require.NotNull(lmkdCommUnit);
            _kiwiEmulatorState = Require.NotNull(kiwiEmulatorState);
            _restrictDecisionsToAvailableMemory = memoryConfiguration.RestrictDecisionsToAvailableMemory;
            _currentRamAllocationMb = RequiredEmulatorRamMb;
            _minimumRamAllocationMb = memoryConfiguration.MinimumGuestMemoryMb;
            _enableMemoryPressureEventThrottling = memoryConfiguration.EnableMemoryPressureEventThrottling;
            _memoryPressureEventThrottleTime = memoryConfiguration.MemoryPressureEventThrottleTime;
            _lmkdPolicy = memoryConfiguration.LmkdPolicy;
            _recorderLogger = Require.NotNull(recorderLogger);
            
            EmulatorRamChunkSizeMb = memoryConfiguration.RamChunkSizeMb;
            MemoryPressureRamChunkSizeMb = memoryConfiguration.MemoryPressureRamChunkSizeMb;
            // A positive n is a power of two exactly when n & (n - 1) is 0; for example 256 & 255
            // = 0 passes, while 384 & 383 = 256 fails.
            Check.True(memoryConfiguration.RamChunkSizeMb > 0 &&
                (memoryConfiguration.RamChunkSizeMb & (memoryConfiguration.RamChunkSizeMb - 1)) == 0,
                "Chunk size must be greater than 0 and a power of 2.");
            // Together with the next check, keeps every allocation reached by pressure steps a
            // whole number of chunks away from the required size.
            Check.True(RequiredEmulatorRamMb % memoryConfiguration.RamChunkSizeMb == 0,
                "Required emulator memory must be a multiple of the chunk size.");
            Check.True(MemoryPressureRamChunkSizeMb % memoryConfiguration.RamChunkSizeMb == 0,
                "Memory pressure allocation chunk size must be a multiple of the chunk size.");
            
            // The task is discarded, so the constructor does not wait for it; because an async
            // method runs synchronously up to its first await, the LMKD hook is already installed
            // when the constructor returns.
            Task _ = WorkUntilCancelledAsync(kiwiProcessInvalidationToken);
        }

        /// <summary>
        /// Runs for the lifetime of one emulator process, handing each state change to
        /// ObserveKiwiEmulatorState until the invalidation token cancels the enumeration.
        /// </summary>
        private async Task WorkUntilCancelledAsync(CancellationToken kiwiProcessInvalidationToken)
        {
            // Registered before any state is consumed, so LMKD callbacks can arrive while the loop
            // is still waiting for the first state.
            _lmkdCommUnit.SetLmkdHook(ProcessLmkdEvent);
            try
            {
                await foreach (KiwiEmulatorState state in _kiwiEmulatorState.AllChangesAsync(kiwiProcessInvalidationToken))
                {
                    ObserveKiwiEmulatorState(state);
                }
            }
            finally
            {
                // LMKD needs to know any time the emulator process is restarted so it doesn't try to kill new ones.
                _lmkdCommUnit.SetLmkdHook(null);
            }
        }

        /// <summary>
        /// Test-only access to the current allocation; the setter writes the field without taking
        /// _mutex.
        /// </summary>
        int IDynamicKiwiEmulatorMemoryPolicyTestInterface.CurrentRamAllocationMb
        {
            get => _currentRamAllocationMb;
            set => _currentRamAllocationMb = value;
        }

        MemoryRecommendation IDynamicKiwiEmulatorMemoryPolicyTestInterface.LastMemoryRecommendation => _lastMemoryRecommendation;

        MemoryRecommendation IDynamicKiwiEmulatorMemoryPolicyTestInterface.SkippedMemoryRecommendation => _skippedMemoryRecommendation;

        RecordDetails IDynamicKiwiEmulatorMemoryPolicyTestInterface.GetMemoryRecommendationRecord(
            MemoryAllocationChangeSource allocationChangeSource,
            MemoryRecommendation memoryRecommendation,
            TrimLevel? trimLevel,
            MemoryAllocationSkipReason? skipReason) =>
            GetMemoryRecommendationRecord(allocationChangeSource, memoryRecommendation, trimLevel, skipReason);

        bool IDynamicKiwiEmulatorMemoryPolicyTestInterface.ProcessLmkdEvent(int oomScore) =>
            ProcessLmkdEvent(oomScore);

        /// <summary>
        /// Memory size (MB) for one increment of emulator memory allocation.
        /// This is populated from the <see cref="KiwiEmulatorMemoryConfiguration.RamChunkSizeMb"/> config value.
        /// </summary>
        public override int? EmulatorRamChunkSizeMb { get; }

        /// <summary>
        /// Amount of RAM that is increased or decreased in a single balloon change in memory pressure mode.
        /// Must be a multiple of the regular memory chunk size.
        /// </summary>
        public int MemoryPressureRamChunkSizeMb { get; }

        /// <inheritdoc />
        public override MemoryRecommendation GetMemoryRecommendation()
        {
            // Builds a fresh snapshot from current host memory figures on every call and stores it
            // as the latest recommendation before any checks run.
            var rec = MemoryRecommendation.InitMemoryRecommendation(_hardwareProvider, RequiredEmulatorRamMb,
                MaximumGuestMemoryMb);

            LogMemoryDetails(rec, _log);
            _lastMemoryRecommendation = rec;
            
            if (_restrictDecisionsToAvailableMemory)
            {
                // When the host cannot hold the required size plus the buffer, the recommendation
                // is returned without a recommended size; BalloonSynchronized later treats that
                // case as synchronized.
                int minimumBuffer = ComputeMinimumBuffer(rec.TotalPhysicalRamMb);
                if (rec.AvailableRamMb < RequiredEmulatorRamMb + minimumBuffer)
                {
                    _log.Error($"Unable to reserve minimum RAM size due to lack of system resources");
                    return rec;
                }
            }
            
            // In minimum memory mode the baseline is the configured minimum; otherwise it is the
            // required size.
            rec.RecommendedRamMb = _isMinimumMemoryMode
                ? _minimumRamAllocationMb
                : RequiredEmulatorRamMb;

            if (MaximumGuestMemoryMb < RequiredEmulatorRamMb)
            {
                _log.Warn(
                    $"Required memory for the guest is set higher than recommended maximum. Running",
                    $"the emulator in this manner may lead to thrashing and poor performance.");
            }

            // Never reports a maximum below the required size, even when the host-derived cap is
            // smaller.
            rec.RecommendedMaxRamMb = Math.Max(
                MaximumGuestMemoryMb, 
                RequiredEmulatorRamMb);
            return rec;
        }

        /// <inheritdoc />
        public override event EventHandler<MemoryRecommendationArgs> MemoryRecommendationChanged;

        /// <inheritdoc />
        public override void EnterMinimumMemoryMode()
        {
            // Runs under _mutex so that the mode flip and the resulting notification are ordered
            // against pressure handling.
            using var guard = Lock.On(_mutex);

            // CompareAndSet makes repeated calls no-ops; the flag is set before
            // GetMemoryRecommendation so that the new recommendation uses the minimum size.
            if (_isMinimumMemoryMode.CompareAndSet(false, true))
            {
                _log.Info($"processing enter minimum memory mode.");
                MemoryRecommendation rec = GetMemoryRecommendation();
                _lastMemoryRecommendation = rec;
                LogAndInvokeMemoryRecommendationChanged(MemoryAllocationChangeSource.SessionEntry, rec);
            }
        }

        /// <inheritdoc />
        public override void ExitMinimumMemoryMode()
        {
            using var guard = Lock.On(_mutex);

            // Mirrors EnterMinimumMemoryMode: only a true-to-false transition recomputes the
            // baseline and notifies subscribers, with SessionExit as the source.
            if (_isMinimumMemoryMode.CompareAndSet(true, false))
            {
                _log.Info($"processing exit minimum memory mode.");
                MemoryRecommendation rec = GetMemoryRecommendation();
                _lastMemoryRecommendation = rec;
                LogAndInvokeMemoryRecommendationChanged(MemoryAllocationChangeSource.SessionExit, rec);
            }
        }

        /// <summary>
        /// The mode flag is read without the lock, so a state arriving while the mode changes may
        /// still be processed once.
        /// </summary>
        private void ObserveKiwiEmulatorState(KiwiEmulatorState state)
        {
            if (_isMinimumMemoryMode)
            {
                _log.Info($"not processing guest memory pressure events due to minimum memory mode.");
                return;
            }
            // Only running states are inspected; other states leave allocation tracking unchanged.
            if (state.IsRunning())
            {
                ProcessRunningState(state);
            }
        }

        private void ProcessRunningState(KiwiEmulatorState state)
        {
            using var guard = Lock.On(_mutex);
            // The VM's reported size is the source of truth for the current allocation, so an
            // expansion builds on what the guest actually has rather than on the last
            // recommendation.
            ulong? allocatedRam = state.KiwiVmState?.MemoryState?.VmMemorySizeMb;
            if (allocatedRam != null)
            {
                _currentRamAllocationMb = (int)allocatedRam;
            }

            KiwiVmState.Types.MemoryAllocationEvent kiwiEvent = 
                state.KiwiVmState?.LastMemoryAllocationEvent;
            // Equals compares the event contents, so a state that repeats the previous allocation
            // event is logged only once.
            if (kiwiEvent != null && !kiwiEvent.Equals(_lastMemoryAllocationEvent))
            {
                ulong requestedRam = kiwiEvent.RequestedVmMemorySizeMb;
                if (kiwiEvent.AllocationResult == KiwiVmState.Types.MemoryAllocationEvent.Types.AllocationResult.Success)
                {
                    _log.Info($"emulator memory allocation changed to {requestedRam} MB");
                }
                else
                {
                    _log.Info($"failed to change emulator memory allocation to {requestedRam} MB");
                }

                _lastMemoryAllocationEvent = kiwiEvent;
            }

            MemoryPressureEvent pressureEvent = state.PcsState?.MemoryPressureEvent;
            // The trim event is stored after processing, so ProcessTrimSignalEvent still sees the
            // previous event in _lastMemoryPressureEvent when it compares priorities.
            if (pressureEvent != null && !pressureEvent.Equals(_lastMemoryPressureEvent))
            {
                ProcessTrimSignalEvent(pressureEvent);
                _lastMemoryPressureEvent = pressureEvent;
            }
        }

        /// <summary>
        /// Turns a guest trim event into at most one expansion step, filtering by signal source,
        /// trim level, throttle window and relative severity.
        /// </summary>
        private void ProcessTrimSignalEvent(MemoryPressureEvent pressureEvent)
        {
            if (UseLmkdSignal())
            {
                _log.Info($"Ignoring trim signal because LMKD signal is connected.");
                return;
            }

            TrimLevel trimLevel = pressureEvent.PcsTrimLevel;
            // Index 0 is the most severe level; levels missing from the list give -1 and are
            // dropped.
            int trimPointer = _trimLevels.IndexOf(trimLevel);
            if (trimPointer < 0)
            {
                _log.Info($"ignoring memory pressure event {trimLevel}");
                return;
            }
            
            if (_enableMemoryPressureEventThrottling)
            {
                // With a 30 second throttle, an event at 100 s opens a window until 130 s, an
                // event at 120 s is skipped without extending it, and an event at 131 s is
                // processed and sets the window to 161 s.
                var eventTimestamp = 
                    DateTimeOffset.FromUnixTimeMilliseconds(pressureEvent.LastUpdatedTimestampMs);
                if (eventTimestamp < _throttleUntil)
                {
                    LogSkippedMemoryPressureEvent(
                        _lastMemoryRecommendation,
                        MemoryAllocationSkipReason.ReasonThrottled,
                        MemoryAllocationChangeSource.Pressure,
                        trimLevel);
                        
                    _log.Info(
                        $"Ignoring memory pressure event {trimLevel} as it is within ",
                        $"throttle interval of {_memoryPressureEventThrottleTime.TotalSeconds} seconds.");
                    return;
                }
                _throttleUntil = eventTimestamp + _memoryPressureEventThrottleTime;
            }
            // In throttling mode, we can disable download prioritization to consider new
            // event with low priority to get the memory back.
            else if (_lastMemoryPressureEvent?.PcsTrimLevel is { } lastLevel && 
                trimPointer > _trimLevels.IndexOf(_lastMemoryPressureEvent.PcsTrimLevel))
            {
                    LogSkippedMemoryPressureEvent(
                        _lastMemoryRecommendation,
                        MemoryAllocationSkipReason.ReasonLowerPriority,
                        MemoryAllocationChangeSource.Pressure,
                        trimLevel);
                    
                _log.Info(
                    $"ignoring memory pressure event {trimLevel} as it is a lower priority than previous"
                    ,$"level {_lastMemoryPressureEvent.PcsTrimLevel}");
                return;
            }
            _log.Info($"processing memory pressure event from emulator: {pressureEvent}");

            // In above checks for throttling, in order to not let repeated events cause further 
            // throttling, don't extend the time period for "within throttle interval" checks. 
            // i.e. Don't update `_throttleUntil` in above throttling check.
            TryExpandMemory(MemoryAllocationChangeSource.Pressure, trimLevel);
        }

        /// <summary>
        /// LMKD callback that returns true to keep the guest process alive and false to let it be
        /// killed; it runs on the caller's thread, not on the state loop.
        /// </summary>
        private bool ProcessLmkdEvent(int oomScore)
        {
            // The score is recorded before the signal check, so metrics can carry scores even
            // while LMKD signals are not acted on.
            if (_lmkdPolicy.EnableScoreMetric)
            {
                _lastLmkdOomScore.Value = oomScore;
            }

            if (!UseLmkdSignal())
            {
                _log.Info($"Ignoring LMKD event because feature is not active.");
                return false;
            }
            
            using var guard = Lock.On(_mutex);
            
            // The policy may decide, from the score and the current mode, to kill immediately
            // without trying to grow memory.
            if (_lmkdPolicy.ShouldKillImmediately(oomScore, _isMinimumMemoryMode.Value))
            {
                _log.Info($"LMKD opting to kill immediately since score too high: {oomScore}.");
                return false;
            }

            // If the last recommended size has not yet shown up as a requested allocation, another
            // expansion would stack on a pending one, so the process is kept alive instead.
            if (!BalloonSynchronized())
            {
                _log.Info($"Keeping guest process alive due to balloon desync.");
                return true;
            }

            // Skip metrics and warnings are logged only when the policy can allow a kill
            // (EnableNeverKill off).
            bool allocationSucceeded = TryExpandMemory(MemoryAllocationChangeSource.Lmkd, default,
                !_lmkdPolicy.EnableNeverKill);

            // The policy combines the score with whether memory grew to make the final
            // keep-or-kill decision.
            bool keepAlive = _lmkdPolicy.ShouldKeepAlive(oomScore, allocationSucceeded);
            if (!keepAlive)
            {
                _log.Info($"LMKD decided to kill with score {oomScore}");
            }

            return keepAlive;
        }

        /// <summary>
        /// Returns true only after publishing a recommendation one pressure chunk above the current
        /// allocation. It returns false at the first limit that blocks growth, in this order: the
        /// allocation is already at the cap, available RAM is at or below the buffer, one chunk
        /// does not fit above the buffer, or the chunk would pass the cap.
        /// </summary>
        private bool TryExpandMemory(MemoryAllocationChangeSource source, TrimLevel? trimLevel, bool allowFailureLogs = true)
        {
            var rec = MemoryRecommendation.InitMemoryRecommendation(_hardwareProvider, RequiredEmulatorRamMb,
                MaximumGuestMemoryMb);

            // If we are currently at the upper limit, there's nothing more we can do.
            if (_currentRamAllocationMb >= MaximumGuestMemoryMb)
            {
                if (allowFailureLogs)
                {
                    LogSkippedMemoryPressureEvent(
                        rec,
                        MemoryAllocationSkipReason.ReasonUpperLimit,
                        source,
                        trimLevel);

                    _log.Warn(
                        $"not expanding emulator memory allocation as it is already at upper limit",
                        $"({MaximumGuestMemoryMb} MB)");
                }
                return false;
            }
            
            // We want to avoid going too low on available RAM to prevent thrashing.
            int minimumBuffer = ComputeMinimumBuffer(rec.TotalPhysicalRamMb);
            // For example, if the buffer is 1024 MB, an available figure of 1024 MB or less stops
            // expansion here.
            if (rec.AvailableRamMb <= minimumBuffer)
            {
                if (allowFailureLogs)
                {
                    LogSkippedMemoryPressureEvent(
                        rec,
                        MemoryAllocationSkipReason.ReasonLowAvailableMemory,
                        source,
                        trimLevel);

                    _log.Warn(
                        $"not expanding emulator memory allocation as available RAM",
                        $"({rec.AvailableRamMb}) MB at or below minimum buffer ({minimumBuffer} MB)");
                }
                return false;
            }

            // Expand size, checking it will fit in available RAM without going too low.
            // Note that PCS data may be stale, so this also checks for AvailableRamMb < 0.
            int ramIncrementMb = MemoryPressureRamChunkSizeMb;
            // For example, with a 512 MB chunk, 1500 MB available and a 1024 MB buffer, 512 > 476,
            // so the step is refused.
            if (ramIncrementMb > rec.AvailableRamMb - minimumBuffer)
            {
                if (allowFailureLogs)
                {
                    LogSkippedMemoryPressureEvent(
                        rec,
                        MemoryAllocationSkipReason.ReasonLowSystemResources,
                        source,
                        trimLevel);

                    _log.Warn(
                        $"cannot increment emulator memory allocation by {ramIncrementMb} MB due to low",
                        $"available memory ({rec.AvailableRamMb} MB)");
                }
                return false;
            }

            // For example, at 7424 MB with a 512 MB chunk and a 7680 MB cap, 7936 > 7680, so the
            // step is refused rather than clamped to the cap.
            if (_currentRamAllocationMb + ramIncrementMb > MaximumGuestMemoryMb)
            {
                if (allowFailureLogs)
                {
                    LogSkippedMemoryPressureEvent(
                        rec,
                        MemoryAllocationSkipReason.ReasonDynamicAboveMaxSize,
                        source,
                        trimLevel);

                    _log.Warn(
                        $"cannot raise emulator memory allocation by {ramIncrementMb} MB as it would",
                        $"exceed the allowed upper limit ({MaximumGuestMemoryMb} MB)");
                }
                return false;
            }

            // The step builds on the allocation the VM last reported, not on the previous
            // recommendation.
            rec.RecommendedRamMb = _currentRamAllocationMb + ramIncrementMb;
            _lastMemoryRecommendation = rec;
            _log.Info($"changing memory recommendation to {rec}");

            LogAndInvokeMemoryRecommendationChanged(source, rec, trimLevel);
            return true;
        }

        /// <summary>
        /// Compares the last recommended size with the size requested in the last guest allocation
        /// event.
        /// </summary>
        private bool BalloonSynchronized()
        {
            if (_lastMemoryRecommendation == null || _lastMemoryAllocationEvent == null ||
                _lastMemoryRecommendation.RecommendedRamMb == null)
            {
                // With no recommendation, no recommended size (as from the early return in
                // GetMemoryRecommendation) or no guest allocation event yet, there is nothing to
                // compare, so the state counts as synchronized.
                return true;
            }

            return _lastMemoryRecommendation.RecommendedRamMb.Value ==
                (long)_lastMemoryAllocationEvent.RequestedVmMemorySizeMb;
        }

        /// <summary>
        /// LMKD takes over from trim events only when the policy enables it and the comm unit
        /// reports a live connection.
        /// </summary>
        private bool UseLmkdSignal() => _lmkdPolicy.EnableSignal && _lmkdCommUnit.Connected;

        private void LogAndInvokeMemoryRecommendationChanged(
            MemoryAllocationChangeSource allocationChangeSource,
            MemoryRecommendation memoryRecommendation,
            TrimLevel? trimLevel = default)
        {
            // Record metric after the memory allocation is successful.
            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.EventCodeMemoryAllocationState,
                GetMemoryRecommendationRecord(allocationChangeSource, _lastMemoryRecommendation, trimLevel));

            // TryInvoke routes a subscriber's exception to the error log.
            MemoryRecommendationChanged.TryInvoke(
                this,
                new MemoryRecommendationArgs(memoryRecommendation),
                e => _log.Error($"error while processing memory recommendation {memoryRecommendation}: {e:full}"));
        }

        private void LogSkippedMemoryPressureEvent(
            MemoryRecommendation memoryRecommendation, 
            MemoryAllocationSkipReason skipReason,
            MemoryAllocationChangeSource source, 
            TrimLevel? trimLevel)
        {
            // Kept so that tests can inspect which snapshot accompanied the last skip.
            _skippedMemoryRecommendation = memoryRecommendation;
             // Record metric for the memory allocation is skipped.
             _recorderLogger.LogInstantEvent(
                 BattlestarEventCode.EventCodeMemoryAllocationSkipped,
                 GetMemoryRecommendationRecord(source, _skippedMemoryRecommendation, trimLevel,
                     skipReason));
        }

        /// <summary>
        /// Builds the metric payload; the skip reason falls back to the enum default when absent,
        /// and the pressure level is filled only for trim-based changes.
        /// </summary>
        private RecordDetails GetMemoryRecommendationRecord(
            MemoryAllocationChangeSource allocationChangeSource,
            MemoryRecommendation memoryRecommendation,
            TrimLevel? trimLevel = default,
            MemoryAllocationSkipReason? skipReason = default)
        {
            var recordDetails = GetMemoryAllocationDetails(memoryRecommendation);
            recordDetails.ChangeSource = allocationChangeSource;
            recordDetails.SkipReason = skipReason ?? default;
            if (allocationChangeSource == MemoryAllocationChangeSource.Pressure)
            {
                recordDetails.PressureLevel = ConvertTrimLevelToPressureLevel(trimLevel);
            }
            // Carries the sentinel -100000 until an LMKD score has been stored with the score
            // metric enabled.
            recordDetails.LastLmkdOomScore = _lastLmkdOomScore.Value;

            return new RecordDetails
            {
                MemoryAllocationDetails = recordDetails
            };
        }

        private MemoryAllocationDetails GetMemoryAllocationDetails(MemoryRecommendation memoryRecommendation)
        {
            // Null sizes are reported as -1 so that the metric always has a value.
            return new MemoryAllocationDetails
            {
                AvailableVirtualMemMb = memoryRecommendation.AvailableVirtualRamMb ?? -1,
                MinGuestMemMb = memoryRecommendation.RequiredRamMb,
                MaxGuestMemMb = memoryRecommendation.MaximumGuestMemoryMb,
                GuestMemMb = memoryRecommendation.RecommendedRamMb ?? -1,
                ConstrainedByAvailableRam = memoryRecommendation.IsConstrainedByAvailableRam(),
            };
        }

        private MemoryPressureLevel ConvertTrimLevelToPressureLevel(TrimLevel? trimLevel)
        {
            // A null level, as passed from the LMKD and session paths, falls through to
            // PressureUnknown.
            return trimLevel switch
            {
                TrimLevel.RunningCritical => MemoryPressureLevel.PressureCritical,
                TrimLevel.RunningLow => MemoryPressureLevel.PressureLow,
                TrimLevel.RunningModerate => MemoryPressureLevel.PressureRunningModerate,
                _ => MemoryPressureLevel.PressureUnknown // Any other pressure level are not handled
            };
        }
    }
}
