using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator.Audio.Utils;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Utils.AutoFactory;
using static Google.Hpe.Service.V1.AudioSessionState.Types;
using Volume = Google.Hpe.Service.KiwiEmulator.Audio.Utils.Volume;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>
    /// This class manages the audio volume control of the game. It binds to the Windows' audio session to report
    /// the volume back to the game's volume control and dispatches the new volume levels back to PCS and sidebar.
    /// </summary>
    class AudioSessionScope : Scope, IAudioControlController, IAudioControlControllerTestInterface
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// 26 attempts with exponential backoff from 100 ms. The meaning of the third argument is
        /// defined by RetryStrategy.
        /// </summary>
        internal static readonly RetryStrategy DefaultReconnectStrategy =
            RetryStrategy.ExponentialBackoffWithBurst(26, TimeSpan.FromMilliseconds(100), 20);

        /// <summary>
        /// The minimum gap between reconnect attempts that are not part of a device reconnect.
        /// </summary>
        internal static readonly TimeSpan ReconnectionTimeoutSpan = TimeSpan.FromSeconds(5.0);

        static AudioSessionScope()
        {
            KiwiVmAudioStates.AddLogFormatHandler(_log);
        }

        private readonly MutableProtoObservable<AudioSessionState> _audioSessionState;
        private readonly IVolumeConnectionManagerFactory _volumeManagerFactoryRef;
        private readonly IEventScheduler _messageSchedulerRef;
        private readonly IKiwiVmCommUnit _kiwiVmCommUnit;
        private readonly object _volumeChangeLock = new object();
        private readonly IClock _clock;
        private readonly IDelayer _delayer;
        private readonly IRecorderLogger _recorderLogger;
        private readonly IPcsCommUnit _pcsCommUnit;
        private readonly PcmCardManager _pcmCardManager;

        private int? _guestDisplayId;
        private long? _hostDisplayId;
        private Task<bool> _deviceReconnectedTask = Task.FromResult(false);

        private Volume _windowsUpdatedVolume;
        private DateTimeOffset _nextValidMessageTime;

        private DateTimeOffset _nextReconnectTime;

        /// <summary>
        /// The rate-limit window between outgoing volume messages.
        /// </summary>
        internal const double MessageTimeoutSeconds = 1;
        private bool _volumeCommitPending;
        private bool _saveUserVolumePreference = false;

        private IVolumeConnectionManager _volumeConnectionManager;

        public event EventHandler<ChangeVolumeSettingArgs> VolumeSettingChangeRequested;

        private AtomicBoolean _sessionChannelErrorLogged;

        private AudioSessionState _previousAudioSessionState;
        private AtomicBoolean _deviceReconnectionStarting;

        public int PcmCardIndex { get; private set; } = -1;

        public IStateObservable<AudioSessionState> ObservableAudioSessionState => _audioSessionState.AsStateObservable;

        [AutoFactory]
        internal AudioSessionScope([Injected] IKiwiVmCommUnit kiwiVmCommUnit,
            [Injected] IEventSchedulerFactory volumeMessageSchedulerFactoryRef, [Injected] IClock clock,
            [Injected] IDelayer delayer, [Injected] IRecorderLogger recorderLogger, [Injected] IPcsCommUnit pcsCommUnit,
            [Injected] PcmCardManager pcmCardManager, [Injected] IVolumeConnectionManagerFactory volumeManagerFactoryRef,
            int? pcmIndex = null)
        {
            _kiwiVmCommUnit = Require.NotNull(kiwiVmCommUnit);
            _clock = Require.NotNull(clock);
            _delayer = Require.NotNull(delayer);
            _recorderLogger = Require.NotNull(recorderLogger);
            _pcsCommUnit = Require.NotNull(pcsCommUnit);

            if (pcmIndex.HasValue)
                PcmCardIndex = pcmIndex.Value;

            _pcmCardManager = Require.NotNull(pcmCardManager);

            // Sends are coalesced through this scheduler, and SendVolumeChange runs when it fires.
            _messageSchedulerRef = volumeMessageSchedulerFactoryRef.Create(SendVolumeChange);
            _audioSessionState = new MutableProtoObservable<AudioSessionState>(new AudioSessionState
            {
                Uninitialized = new Uninitialized()
            });
            // Starting both windows at now lets the first message and the first reconnect go
            // through immediately.
            _sessionChannelErrorLogged.Value = false;
            _nextValidMessageTime = _clock.UtcNow;
            _nextReconnectTime = _clock.UtcNow;

            _volumeManagerFactoryRef = Require.NotNull(volumeManagerFactoryRef);
            _volumeConnectionManager = volumeManagerFactoryRef.Create(
                OnWindowsVolumeChange,
                OnWindowsSessionDisconnect,
                OnWindowsChannelVolumeChange,
                OnDeviceReconnected);

            AsScopedAudioController = WhenActive()
                .JustProvide<IAudioControlController>(this);

            _pcsCommUnit.ChangeVolumeControlRequested += HandleChangeVolumeControlRequest;
            _kiwiVmCommUnit.ProcessSidebarUserActionRequested += HandleSidebarChangeVolumeRequest;
        }

        protected override async Task OnActiveAsync()
        {
            // Watch KiwiVmCommState updates from other scopes for received messages regarding this audio
            // session until this scope is invalidated.
            await foreach (KiwiVmCommState kiwiVmCommState in
               _kiwiVmCommUnit.ObservableKiwiVmCommState.AllChangesAsync(InvalidationToken))
            {
                ObserveKiwiVmCommState(kiwiVmCommState);
            }
        }

        /// <summary>
        /// Sets the display ids and the initial volume, and schedules the volume to be sent out.
        /// </summary>
        public void SetInitialVolume(int guestDisplayId, long hostDisplayId, float volumeLevel, bool isVolumeMuted)
        {
            _log.Info($"setting up guest display={guestDisplayId} with pcm card={PcmCardIndex}");
            _guestDisplayId = guestDisplayId;
            _hostDisplayId = hostDisplayId;
            _volumeConnectionManager.SetInitialVolume(volumeLevel, isVolumeMuted);
            // The initial volume is relayed but not saved as a preference.
            ScheduleVolumeChangeMessage(volumeLevel, isVolumeMuted, false);
        }

        public void SynchronizeVolumeState()
        {
            Volume volume = _volumeConnectionManager.GetCurrentVolume();
            // Re-broadcasts the host's current volume without saving it, for example after a
            // reconnect.
            ScheduleVolumeChangeMessage(volume.Level, volume.IsMuted, false);
        }

        /// <summary>
        /// Listens to the request from Pcs to set the game volume
        /// </summary>
        private void HandleChangeVolumeControlRequest(object sender, ChangeVolumeControlRequestArgs args)
        {
            RequestVolumeChangeFromPcs(args.Request);
        }

        private void RequestVolumeChangeFromPcs(ChangeVolumeControlRequest request)
        {
            // Requests for other displays are ignored. The request is also ignored until
            // SetInitialVolume has set the id.
            if (_guestDisplayId != request.GuestDisplayId)
                return;

            var volume = new Volume()
            {
                Level = request.VolumeLevel,
                IsMuted = request.IsMuted,
            };

            RequestVolumeChange(volume);
        }

        private void HandleSidebarChangeVolumeRequest(object sender, ProcessSidebarUserActionRequestArgs args)
        {
            if (args.Request.Action.UpdateVolumeSetting == null)
                return;

            RequestVolumeChangeFromKiwiVm(args.Request);
        }

        private void RequestVolumeChangeFromKiwiVm(ProcessSidebarUserActionRequest request)
        {
            // Matches on the host display id, which stays null until SetInitialVolume runs.
            if (_hostDisplayId != request.HostDisplayId)
                return;

            GameSetting.Types.VolumeSetting volumeSetting = request.Action.UpdateVolumeSetting.VolumeSetting;

            if (volumeSetting == null)
            {
                _log.Warn($"No VolumeSetting found in UpdateVolumeSetting message!");
                return;
            }

            var volume = new Volume()
            {
                Level = volumeSetting.Volume,
                IsMuted = volumeSetting.IsMuted
            };

            RequestVolumeChange(volume);
        }

        void IAudioControlControllerTestInterface.RequestVolumeChangeFromPcs(
            ChangeVolumeControlRequestArgs args) =>
            RequestVolumeChangeFromPcs(args.Request);

        void IAudioControlControllerTestInterface.RequestVolumeChangeFromKiwiVm(
            ProcessSidebarUserActionRequestArgs args) =>
            RequestVolumeChangeFromKiwiVm(args.Request);

        void IAudioControlControllerTestInterface.SetGuestDisplayId(int id) => _guestDisplayId = id;

        void IAudioControlControllerTestInterface.SetHostDisplayId(int id) => _hostDisplayId = id;

        async Task IAudioControlControllerTestInterface.ProcessAllStateChangesAsync()
        {
            bool stateChanged;
            do
            {
                stateChanged = false;
                // Waiting on a pending reconnect counts as a state change, so the loop repeats
                // until both the reconnect and the state observable are idle.
                stateChanged |= !_deviceReconnectedTask.IsCompleted && await _deviceReconnectedTask;
                stateChanged |= await _audioSessionState.ForTests.WaitUntilIdleAsync();
            } while (stateChanged);
        }

        /// <summary>
        /// Invalidate Ownership and unbind from audio control manager.
        /// </summary>
        public void Release() => Invalidate();

        /// <summary>
        /// Attempt to change the game volume upon user request.
        /// </summary>
        private void RequestVolumeChange(Volume volume)
        {
            // Ensure that we consider the guest VM to be connected to the user's volume mixer.
            AudioSessionState currentState = _audioSessionState.GetCurrentState();
            // A reconnect is tried when the state is a connection error, or when the guest last
            // reported an active session but no session control exists on the host. TryReconnect
            // applies its own rate limit.
            if (currentState.IsConnectionError() || (_previousAudioSessionState != null &&
                 IsPossiblyConnected(_previousAudioSessionState) &&
                 !_volumeConnectionManager.IsSessionControlAvailable()))
            {
                _log.Info(
                    $"ChangeVolumeControlRequest received but no AudioSessionControl is available. ",
                    $"Trying to reconnect.");
                TryReconnect();
            }

            // If the guest VM is not connected to the user's volume mixer for some reason, do not call
            // `requestVolumeChange()` because the AudioManager does not provide a way to inform the guest VM to
            // refresh its volume determination logic.
            if (!currentState.IsInitialized())
            {
                _log.Info($"Volume change requested when not connected to an audio session. Saving user ",
                          $"volume preference.");
                // Stores the level so it can be applied once a session connects, and raises it as
                // the saved preference.
                _volumeConnectionManager.SetInitialVolume(volume.Level, volume.IsMuted);
                SaveUserVolumePreference(volume);
                return;
            }

            _log.Info("Changing the volume.");
            IVolumeConnectionManager.SetVolumeResult result =
                _volumeConnectionManager.ChangeVolume(volume.Level, volume.IsMuted);
            _recorderLogger.IncrementHighFrequencyEventWithDescriptor(
                BattlestarEventCode.BstrVmAudioChangeAudioInformationForLogging, (long)result);

            switch (result)
            {
                case IVolumeConnectionManager.SetVolumeResult.SuccessNoChange:
                case IVolumeConnectionManager.SetVolumeResult.SuccessLevelChanged:
                case IVolumeConnectionManager.SetVolumeResult.SuccessMuteStateChanged:
                case IVolumeConnectionManager.SetVolumeResult.SuccessLevelAndMuteStateChanged:
                case IVolumeConnectionManager.SetVolumeResult.ErrorInvalidVolumeLevel:
                case IVolumeConnectionManager.SetVolumeResult.ErrorNotConnected:
                {
                    // Clear any pending update from Windows to the current volume to avoid overriding
                    // the server-provided volume level.
                    using (Google.Hpe.Utils.Lock.On(_volumeChangeLock))
                    {
                        _volumeCommitPending = false;
                        _messageSchedulerRef.Unschedule();
                    }

                    SaveUserVolumePreference(volume);
                    break;
                }
                default:
                {
                    // Synchronize Android game volume control/emulator volume control with the host OS game volume.
                    Volume hostVolume = _volumeConnectionManager.GetCurrentVolume();
                    ScheduleVolumeChangeMessage(hostVolume.Level, hostVolume.IsMuted, saveVolumePreference: false);
                    break;
                }
            }
        }

        internal Scoped<IAudioControlController> AsScopedAudioController { get; }

        /// <summary>
        /// Binded. Whenever an AudioScope releases ownership of the game audio control, unbind from CAM.
        /// </summary>
        protected override void OnInvalidated()
        {
            _pcsCommUnit.ChangeVolumeControlRequested -= HandleChangeVolumeControlRequest;
            _kiwiVmCommUnit.ProcessSidebarUserActionRequested -= HandleSidebarChangeVolumeRequest;
            _volumeConnectionManager.Dispose();
            _messageSchedulerRef.Unschedule();
            // An index of -1 means no card is held.
            if (PcmCardIndex >= 0)
                _pcmCardManager.FreePcmCard(PcmCardIndex);
        }

        protected override async Task OnActivatingAsync()
        {
            // A fresh manager is created on every activation, replacing the one built in the
            // constructor, because OnInvalidated disposes it.
            _volumeConnectionManager = _volumeManagerFactoryRef.Create(OnWindowsVolumeChange,
                OnWindowsSessionDisconnect, OnWindowsChannelVolumeChange, OnDeviceReconnected);

            // The scope cannot work without a PCM card, so it invalidates itself when none is
            // free. OnInvalidated frees the card only when an index was assigned.
            if (await _pcmCardManager.TryGetAvailablePcmCardAsync() is { } availablePcmCardIndex)
                PcmCardIndex = availablePcmCardIndex;
            else
                Invalidate();
        }

        /// <summary>
        /// Whenever Windows volume was detected to have changed, try to update the Android volume to match. Since this
        /// can trigger infinite update loops through the feedback mechanism of the volume systems, take steps to avoid
        /// an update loop, primarily by rate-limiting updates.
        /// </summary>
        internal void OnWindowsVolumeChange(float volume, bool isMuted)
        {
            _recorderLogger.IncrementHighFrequencyEvent(BattlestarEventCode.BstrHostAudioSessionVolumeChanged);
            // The manager records the update before the message is scheduled. The scheduled
            // message also saves the preference.
            _volumeConnectionManager.RecordWindowsVolumeUpdate(volume, isMuted);

            // Also save the volume preference in above layer
            ScheduleVolumeChangeMessage(volume, isMuted, true);
        }

        /// <summary>
        /// Invoked when the Windows audio session the app was connected to disconnects. We should tear
        /// down or reset our state to reflect this case.
        /// </summary>
        internal void OnWindowsSessionDisconnect()
        {
            _audioSessionState.Mutate(state =>
            {
                // A disconnect is ignored when already Uninitialized, and also in states that are
                // not ready to disconnect.
                if (state.IsUninitialized())
                {
                    _log.Info(
                        $"Received Windows-originating disconnect request, but already disconnected.");
                    return false;
                }
                else if (state.IsReadyToDisconnect())
                {
                    _log.Info($"Received Windows-originating disconnect request. Disconnecting.");
                    state.Uninitialized = new Uninitialized();
                    return DisconnectFromAudioSession();
                }
                else
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Invoked when there is an unrecoverable error detected in the MMDevice session that our app would not be able
        /// to receive audio volume information properly. Since such errors are only expected to occur about one time
        /// per audio session, we keep this logic simple and only log it into our recorder. For unknown reasons, we
        /// sometimes (very, very rarely) receive more than one event. To minimize overhead, we do not perform
        /// interlocked synchronization here, but accept that rare edge case.
        /// </summary>
        private void OnWindowsChannelVolumeChange()
        {
            // GetAndSet makes only the first event per session log. DisconnectFromAudioSession
            // resets the flag.
            if (_sessionChannelErrorLogged.GetAndSet(true))
            {
                return;
            }
            _recorderLogger.LogInstantEvent(BattlestarEventCode.BstrVmAudioChannelChangedForUnknownReason);
        }

        /// <summary>
        /// Invoked when the MMDevice to which our application was connected has disconnected and a successor device is
        /// available to which we can reconnect. We should pleasantly reconcile our state here, closing any extant
        /// connections and then later establishing new connections for our new device.
        /// </summary>
        private void OnDeviceReconnected()
        {
            if (_deviceReconnectionStarting.CompareAndSet(false, true))
            {
                // Only one reconnect task runs at a time. A device event that arrives while one is
                // in flight is dropped.
                if (_deviceReconnectedTask.IsCompleted) // Just in case there was a race condition
                    _deviceReconnectedTask = ReconnectDeviceAsync(DefaultReconnectStrategy);
                // The guard is reset right after the task starts, so it only serializes concurrent
                // callers of this check, not the whole reconnect.
                _deviceReconnectionStarting.Value = false; // Just in case there was a race condition
            }
        }

        private async Task<bool> ReconnectDeviceAsync(RetryStrategy retryStrategy)
        {
            // Reset the state in a mutation operation to ensure that the disconnect and state updates are atomic with
            // respect to other threads (e.g. from KiwiVmAudioStates messages).
            _audioSessionState.Mutate(state =>
            {
                state.Uninitialized = new Uninitialized();
                return true;
            });

            DisconnectFromAudioSession();

            // Connect to the new device, and if connection fails, try at the schedule specified by the retryStrategy.
            for (int attempt = 1; attempt <= retryStrategy.MaxAttempts; attempt++)
            {
                // Cancellation is checked both before and after the delay, so an invalidated scope
                // never reconnects.
                if (InvalidationToken.IsCancellationRequested) return false;

                TimeSpan delay = retryStrategy.GetDelayAfterAttempt(attempt);
                await _delayer.Delay(delay, InvalidationToken);
                if (InvalidationToken.IsCancellationRequested) return false;

                // Retries ignore the 5-second rate limit and follow only DefaultReconnectStrategy:
                // up to 26 attempts, with backoff starting at 100 ms.
                if (TryReconnect(ignoreRateLimit: true))
                {
                    SynchronizeVolumeState();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Attempt to reconnect to the previously reported audio session, but only once.
        /// </summary>
        /// <returns>True if reconnect was successful, otherwise false.</returns>
        private bool TryReconnect(bool ignoreRateLimit = false)
        {
            return _audioSessionState.Mutate(acmState =>
            {
                // Reconnects only from Uninitialized or ConnectionError. An Initialized state
                // returns false without touching the session.
                if (!acmState.IsConnectionError() && !acmState.IsUninitialized())
                    return false;
                if (!ignoreRateLimit && _clock.UtcNow < _nextReconnectTime)
                    return false;

                AudioSessionState previousState = _previousAudioSessionState;

                // Needs the last guest-reported state for this card to be active with a nonzero
                // process id. ConnectToAudioSession requires processId > 0.
                if (previousState == null || !IsPossiblyConnected(previousState) || previousState.ProcessId == 0)
                    return false;

                _log.Info($"Trying to reconnect with card={PcmCardIndex}.");
                IVolumeConnectionManager.ConnectionResult result =
                    ConnectToAudioSession(previousState.ProcessId, previousState.AudioClientGuid);

                // Sidebar is always initialized even when audio is unavailable.
                acmState.Initialized = new Initialized();

                switch (result)
                {

                    case IVolumeConnectionManager.ConnectionResult.Success:
                    case IVolumeConnectionManager.ConnectionResult.ErrorAlreadyConnected:
                    {
                        SynchronizeVolumeState();
                        return true;
                    }
                    case IVolumeConnectionManager.ConnectionResult.ErrorNoDeviceConnected:
                    case IVolumeConnectionManager.ConnectionResult.ErrorSessionNotFound:
                    case IVolumeConnectionManager.ConnectionResult.ErrorWindowsException:
                    {
                        break;
                    }
                }

                // Only user-triggered attempts advance the rate limit. Device-reconnect retries
                // leave _nextReconnectTime untouched.
                if (!ignoreRateLimit)
                {
                    _nextReconnectTime = _clock.UtcNow + ReconnectionTimeoutSpan;
                    _log.Info($"Next valid reconnection time is {_nextReconnectTime}");
                }

                return false;
            });
        }

        /// <summary>
        /// Sends a change request based on the last Windows-updated volume to PCS, the KiwiVm and, if requested,
        /// the user preferences module.
        /// </summary>
        private void SendVolumeChange()
        {
            bool toSaveVolumePreference;
            ChangeVolumeControlRequest request;
            using (Google.Hpe.Utils.Lock.On(_volumeChangeLock))
            {
                request = new ChangeVolumeControlRequest
                {
                    GuestDisplayId = _guestDisplayId ?? default(int),
                    IsMuted = _windowsUpdatedVolume.IsMuted,
                    VolumeLevel = _windowsUpdatedVolume.Level,
                };

                // this is intentional, since we cannot uphold that the user can't change the system
                // volume too rapidly, we set a rate limit window to circumvent such edge cases
                _nextValidMessageTime = _clock.UtcNow.AddSeconds(MessageTimeoutSeconds);
                _log.Info(
                    $"Next valid time to send volume to PCS, KiwiVM and user preferences module is ",
                    $"{_nextValidMessageTime}");
                _volumeCommitPending = false;

                // The save flag is read and cleared inside the lock, so a request that arrives
                // after this point keeps its own flag for the next send.
                toSaveVolumePreference = _saveUserVolumePreference;
                _saveUserVolumePreference = false; // Reset the state
            }

            BackgroundOperations.Add(
                _pcsCommUnit.PcsCommController.RequestAsync<ChangeVolumeControlRequest, EmptyResponse>(
                    IpcMethods.ChangeVolumeControlRequest, request));

            // _windowsUpdatedVolume is read here outside the lock. A concurrent schedule may
            // already have replaced it, so the sidebar can get a newer value than the one sent to
            // PCS in the request.
            SendVolumeSettingsToKiwiVm(_windowsUpdatedVolume.Level, _windowsUpdatedVolume.IsMuted);

            if (toSaveVolumePreference)
            {
                SaveUserVolumePreference(new Volume
                {
                    Level = request.VolumeLevel,
                    IsMuted = request.IsMuted,
                });
                _log.Info(
                    $"Sent Windows-updated volume to PCS, KiwiVM and user preferences module.");
            }
            else
            {
                _log.Info($"Sent Windows-updated volume to PCS and KiwiVm.");
            }
        }

        /// <summary>
        /// Sets the connections state of AudioSessionScope based on a received message.
        /// </summary>
        private void ObserveKiwiVmCommState(KiwiVmCommState kiwiVmCommState)
        {
            _audioSessionState.Mutate(acmState =>
            {
                // Update audio session state to our current card's connection state.
                KiwiVmAudioStates audioStates = kiwiVmCommState?.KiwiVmAudioStates;

                if (audioStates == null)
                {
                    return false;
                }

                _log.Info($"kiwi audio state updated: {audioStates}");
                // PcmCardIndex stays -1 until a card is assigned, and the guest list may be
                // shorter than the index. Either way the message is ignored.
                if (PcmCardIndex >= audioStates.AudioSessionStates.Count || PcmCardIndex < 0)
                {
                    _log.Warn($"pcm card={PcmCardIndex} is not valid");
                    return false;
                }
                AudioSessionState audioSessionState = audioStates.AudioSessionStates[PcmCardIndex];

                // Repeated identical states are ignored, so a connection is attempted only when
                // the guest's report for this card changes. A null entry also clears the
                // remembered state, which disables TryReconnect.
                if (audioSessionState == null || Equals(audioSessionState, _previousAudioSessionState))
                {
                    _previousAudioSessionState = audioSessionState;
                    return false;
                }

                _previousAudioSessionState = audioSessionState;

                // Connect only when not yet connected or after a connection error.
                if (acmState.IsUninitialized() || acmState.IsConnectionError())
                {
                    if (IsPossiblyConnected(audioSessionState))
                    {
                        IVolumeConnectionManager.ConnectionResult connectionResult =
                            ConnectToAudioSession(audioSessionState.ProcessId,
                                audioSessionState.AudioClientGuid);

                        _log.Info(
                            $"connecting to session with card={PcmCardIndex}, result: {connectionResult}");
                        switch (connectionResult)
                        {
                            case IVolumeConnectionManager.ConnectionResult.Success:
                            case IVolumeConnectionManager.ConnectionResult.ErrorAlreadyConnected:
                            {
                                acmState.Initialized = new Initialized();
                                return true;
                            }
                            case IVolumeConnectionManager.ConnectionResult.ErrorSessionNotFound:
                            {
                                acmState.ConnectionError = new ConnectionError
                                {
                                    FailureReason = ConnectionError.Types.FailureReason.NoSuchSession
                                };
                                return true;
                            }
                            case IVolumeConnectionManager.ConnectionResult.ErrorWindowsException:
                            {
                                acmState.ConnectionError = new ConnectionError
                                {
                                    FailureReason = ConnectionError.Types.FailureReason.ExceptionEncountered
                                };
                                return true;
                            }
                            case IVolumeConnectionManager.ConnectionResult.ErrorNoDeviceConnected:
                            {
                                acmState.ConnectionError = new ConnectionError
                                {
                                    FailureReason = ConnectionError.Types.FailureReason.NoSuchDevice
                                };
                                return true;
                            }
                        }
                    }
                }

                // A disconnect happens only when the guest reports the session as not active while
                // we are in a disconnectable state.
                if (acmState.IsReadyToDisconnect() && !IsPossiblyConnected(audioSessionState))
                {
                    acmState.Uninitialized = new Uninitialized();
                    // When the disconnect returns false, the Mutate call does not commit, so the
                    // state stays as it was.
                    return DisconnectFromAudioSession();
                }

                return false;
            });
        }

        private IVolumeConnectionManager.ConnectionResult ConnectToAudioSession(int processId, string audioClientGuid)
        {
            Require.True(processId > 0, "Audio session set as connected without providing process ID.");
            _log.Info($"Ready to connect to audio session with PID {processId} with {audioClientGuid}.");

            IVolumeConnectionManager.ConnectionResult result = _volumeConnectionManager.ConnectToSession(
                (uint)processId, audioClientGuid);

            _recorderLogger.LogInstantEventWithDescriptor
                (BattlestarEventCode.BstrHostAudioSessionAddSession, (long)result);

            switch (result)
            {
                case IVolumeConnectionManager.ConnectionResult.Success:
                case IVolumeConnectionManager.ConnectionResult.ErrorAlreadyConnected:
                {
                    _log.Info($"Connected to audio session successfully.");
                    break;
                }
                case IVolumeConnectionManager.ConnectionResult.ErrorSessionNotFound:
                {
                    _log.Error($"Failed to connect: connected audio session not found.");
                    break;
                }
                case IVolumeConnectionManager.ConnectionResult.ErrorWindowsException:
                {
                    _log.Error($"Failed to connect: Windows exception raised during connection.");
                    break;
                }
                case IVolumeConnectionManager.ConnectionResult.ErrorNoDeviceConnected:
                {
                    _log.Error($"No device connected, unable to connect.");
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Disconnect from underlying Windows AudioSession.
        /// </summary>
        /// <returns>True to indicate the caller's state mutation should be committed, false if not.</returns>
        private bool DisconnectFromAudioSession()
        {
            IVolumeConnectionManager.DisconnectionResult result = _volumeConnectionManager.DisconnectFromSession();

            _recorderLogger.LogInstantEventWithDescriptor
                (BattlestarEventCode.BstrHostAudioSessionRemoveSession, (long)result);

            // Re-arms the one-time channel-error log for the next session.
            _sessionChannelErrorLogged.Value = false;

            switch (result)
            {
                case IVolumeConnectionManager.DisconnectionResult.Success:
                {
                    _log.Info($"Disconnected from audio session successfully.");
                    return true;
                }

                case IVolumeConnectionManager.DisconnectionResult.ErrorNoExistingConnection:
                {
                    _log.Info($"Tried to disconnect from audio session, but not connected.");
                    // Counts as success, so the caller still commits the move to Uninitialized.
                    return true;
                }
                default:
                {
                    _log.Error($"Unexpected result disconnecting from audio session: {result}");
                    return false;
                }
            }
        }

        /// <summary>
        /// ConnectionState represents the status of the audio session on the host OS level.
        /// </summary>
        private static bool IsPossiblyConnected(AudioSessionState state)
        {
            return state.SessionConnectionState == ConnectionState.SessionStateActive;
        }

        /// <summary>
        /// Schedule a message to be sent to PCS, KiwiVM and UPM after certain time from now in UTC. If a message has
        /// already been sent within a certain amount of time, set alarm to cover rest of the window to meet the rate
        /// limit.
        /// </summary>
        private void ScheduleVolumeChangeMessage(float volume, bool isMuted, bool saveVolumePreference)
        {
            using (Google.Hpe.Utils.Lock.On(_volumeChangeLock))
            {
                _windowsUpdatedVolume = new Volume
                {
                    Level = volume,
                    IsMuted = isMuted
                };
                _saveUserVolumePreference = saveVolumePreference;

                if (_volumeCommitPending)
                {
                    return;
                }

                TimeSpan nextWindowRemained = _nextValidMessageTime - _clock.UtcNow;
                // Negative remainders clamp to zero. For example, if the last send was at t=0, the
                // window ends at t=1s, and a change at t=0.3s waits 0.7s, while a change at t=2s
                // is sent right away.
                TimeSpan delayInMessageScheduler = nextWindowRemained > TimeSpan.Zero
                    ? nextWindowRemained
                    : TimeSpan.Zero;

                // The flag is set under the same lock as the reschedule, so only one send is
                // queued at a time. SendVolumeChange clears it when the send fires.
                _volumeCommitPending = true;
                _messageSchedulerRef.RescheduleEvent(delayInMessageScheduler, allowEarlierOnly: false);
            }
        }

        private void SaveUserVolumePreference(Volume volume)
        {
            // PackageName is left empty. The card index identifies the session instead.
            var args = new ChangeVolumeSettingArgs
            {
                PackageName = "",
                VolumeSetting = new GameSetting.Types.VolumeSetting
                {
                    Volume = volume.Level,
                    IsMuted = volume.IsMuted
                },
                PcmCardIndex = PcmCardIndex
            };

            VolumeSettingChangeRequested?.Invoke(this, args);
            _log.Info($"Sent process change user volume settings request.");
        }

        private void SendVolumeSettingsToKiwiVm(float volume, bool isMuted)
        {
            UpdateSidebarStateRequest request = new UpdateSidebarStateRequest
            {
                HostDisplayId = _hostDisplayId ?? 0,
                Update = new SidebarStateUpdate
                {
                    VolumeSetting = new GameSetting.Types.VolumeSetting { Volume = volume, IsMuted = isMuted }
                },
            };

            BackgroundOperations.Add(
                _kiwiVmCommUnit.Controller.RequestAsync<UpdateSidebarStateRequest, EmptyResponse>(
                    IpcMethods.UpdateSidebarStateRequest, request));
        }

        public class Factory
        {
            private readonly IKiwiVmCommUnit _kiwiVmCommUnit;
            private readonly IEventSchedulerFactory _volumeMessageSchedulerFactoryRef;
            private readonly IClock _clock;
            private readonly IDelayer _delayer;
            private readonly IRecorderLogger _recorderLogger;
            private readonly IPcsCommUnit _pcsCommUnit;
            private readonly PcmCardManager _pcmCardManager;
            private readonly IVolumeConnectionManagerFactory _volumeManagerFactoryRef;

            public Factory(IKiwiVmCommUnit kiwiVmCommUnit,
                IEventSchedulerFactory volumeMessageSchedulerFactoryRef, IClock clock, IDelayer delayer,
                IRecorderLogger recorderLogger, IPcsCommUnit pcsCommUnit, PcmCardManager pcmCardManager,
                IVolumeConnectionManagerFactory volumeManagerFactoryRef)
            {
                _kiwiVmCommUnit = kiwiVmCommUnit;
                _volumeMessageSchedulerFactoryRef = volumeMessageSchedulerFactoryRef;
                _clock = clock;
                _delayer = delayer;
                _recorderLogger = recorderLogger;
                _pcsCommUnit = pcsCommUnit;
                _pcmCardManager = pcmCardManager;
                _volumeManagerFactoryRef = volumeManagerFactoryRef;
            }

            public AudioSessionScope Create(int? pcmIndex = null)
            {
                return new AudioSessionScope(_kiwiVmCommUnit, _volumeMessageSchedulerFactoryRef, _clock, _delayer,
                    _recorderLogger, _pcsCommUnit, _pcmCardManager, _volumeManagerFactoryRef, pcmIndex);
            }
        }
    }
}
