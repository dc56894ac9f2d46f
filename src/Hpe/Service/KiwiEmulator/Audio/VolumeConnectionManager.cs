using System;
using System.Text.RegularExpressions;
using System.Threading;
using Google.Hpe.Service.KiwiEmulator.Audio.Utils;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using NAudio.CoreAudioApi;
using static Google.Hpe.Service.KiwiEmulator.Audio.IVolumeConnectionManager;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    public class VolumeConnectionManager : IVolumeConnectionManager
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        // Extracts the GUID of the AudioClient session from the Windows one given by NAudio. The syntax of the client
        // identifier given by the Windows audio api can be found here -
        // https://docs.microsoft.com/en-us/windows/win32/coreaudio/audio-session-grouping#grouping-parameter-syntax
        private static readonly Regex _audioClientGuidRegex
            = new Regex(@"b\{([A-F0-9]{8}(?:-[A-F0-9]{4}){3}-[A-F0-9]{12})\}", RegexOptions.Compiled);

        private readonly object _changeVolumeLock = new object();
        private readonly Volume _volume = new()
        {
            Level = 1,
            IsMuted = false,
        };
        private AtomicBoolean _disposed;
        private Volume _initialVolume;
        private MMDeviceEnumerator _enumerator;
        private AtomicBoolean _registeredDeviceListener;
        private AudioSessionControl _sessionControl;
        private AudioSessionEventListener _sessionEventListener;
        private AudioDeviceEventListener _deviceEventListener;

        public VolumeConnectionManager(Action<float, bool> onVolumeChanged,
            Action onDisconnected,
            Action onChannelVolumeChanged,
            Action onDeviceConnected)
        {
            _sessionEventListener = new(onVolumeChanged, onDisconnected, onChannelVolumeChanged);
            _deviceEventListener = new(onDeviceConnected);
        }

        public ConnectionResult ConnectToSession(uint processId, string audioClientGuid)
        {
            if (_disposed.Value)
            {
                _log.Info("Cannot connect to audio session; manager is disposed.");
                return ConnectionResult.ErrorDisposed;
            }

            if (_sessionControl != null)
            {
                // We already have an existing connection.
                _log.Warn("Cannot connect to audio session; already connected to existing session.");
                return ConnectionResult.ErrorAlreadyConnected;
            }

            bool sessionFound = false;
            Volume initialVolume;

            try
            {
                // Use the default audio device to control volume. This may be updated later with device-specific
                // volume control.
                if (_enumerator == null)
                {
                    _enumerator = new MMDeviceEnumerator();
                }

                // Register a listener for audio device change and disconnect events.
                if (!_registeredDeviceListener.GetAndSet(true))
                {
                    _log.Info("Registering listener for audio devices.");
                    _enumerator.RegisterEndpointNotificationCallback(_deviceEventListener);
                }

                // Without a default render endpoint there is no session to find; the device
                // listener stays registered so a later device arrival can be reported.
                if (!_enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Console))
                {
                    return ConnectionResult.ErrorNoDeviceConnected;
                }
                using (MMDevice sessionDevice = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console))
                {
                    SessionCollection sessions = sessionDevice.AudioSessionManager.Sessions;
                    // Listen to session event through this listener.
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        AudioSessionControl session = sessions[i];
                        // Check if processId and guid inside sessionIdentifier are a match
                        if (session.GetProcessID == processId && IsMatchGuid(session.GetSessionIdentifier, audioClientGuid))
                        {
                            _log.Info("Connected to audio session.");
                            _sessionControl = session;
                            session.RegisterEventClient(_sessionEventListener);

                            sessionFound = true;
                            break;
                        }
                        else
                        {
                            // Release the audio sessions we do not use.
                            session.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error($"Exception in Windows audio API call while connecting: {e:full}");
                return ConnectionResult.ErrorWindowsException;
            }

            // Reached also when the enumerator exists but the loop ran with zero sessions.
            if (!sessionFound)
            {
                _log.Error($"Could not find audio session with PID {processId}. Unable to connect.");
                return ConnectionResult.ErrorSessionNotFound;
            }

            // Pull cached initial volume or use last received volume update from Windows.
            initialVolume = Interlocked.Exchange(ref _initialVolume, null) ?? _volume;

            // Set the game's volume to the initial value.
            using (Lock.On(_changeVolumeLock))
            {
                // force pushes both mute and level even when _volume already matches, because
                // _volume may describe a previous session rather than this new one.
                ChangeVolumeLocked(initialVolume.Level, initialVolume.IsMuted, force: true);
            }

            return ConnectionResult.Success;
        }

        public DisconnectionResult DisconnectFromSession()
        {
            // Use Interlocked to avoid blocking callers when this method is called via listener events.
            AudioSessionControl localSessionControl = Interlocked.Exchange(
                ref _sessionControl,
                null);

            if (localSessionControl == null)
            {
                return DisconnectionResult.ErrorNoExistingConnection;
            }

            // Unregister listener for audio session events.
            try
            {
                localSessionControl.UnRegisterEventClient(_sessionEventListener);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to unregister session event listener: {e:full}");
            }

            // Release the AudioSessionControl instance on a separate thread to prevent a hang.
            new Thread(() =>
            {
                // The underlying AudioSessionControl interface may be blocked in an Emulator process that has
                // exited, so dispose the object instance in a separated thread to avoid hanging.
                try
                {
                    localSessionControl.Dispose();
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to dispose audio session control: {e:full}");
                }
            })
            { IsBackground = true }.Start();
            _log.Info("Disconnected from audio session.");
            return DisconnectionResult.Success;
        }

        public bool IsSessionControlAvailable()
        {
            return _sessionControl != null;
        }

        /// <summary>
        /// The extracted GUID is lowercased, so audioClientGuid must be lowercase and without
        /// braces, e.g. "0a1b2c3d-0000-0000-0000-00000000abcd", for an equal result.
        /// </summary>
        internal static bool IsMatchGuid(string sessionIdentifier, string audioClientGuid)
        {
            _log.Info($"AudioControlSession SessionIdentifier: {sessionIdentifier}{Environment.NewLine}",
                      $"    audioClientGuid: {audioClientGuid}");
            Match match = _audioClientGuidRegex.Match(sessionIdentifier);
            // if SessionIdentifier matches specified pattern
            if (match.Success)
            {
                // extract GUID from SessionIdentifier
                // the GUID is in the form: "{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}"
                // skips '{' and '}'
                string guid = match.Groups[1].Value.ToLower();
                _log.Info($"SessionIdentifier GUID extracted: {guid}");
                // Compares GUID extracted from SessionIdentifier with uuid from Android Client
                return guid == audioClientGuid;
            }

            _log.Warn($"No GUID found in SessionIdentifier, isMatchGuid default to return true");
            // In case no GUID was found in SessionIdentifier, isMatchGuid default to return true
            return true;
        }

        public SetVolumeResult ChangeVolume(float volume, bool shouldMute)
        {
            using Lock _ = Lock.On(_changeVolumeLock);
            return ChangeVolumeLocked(volume, shouldMute);
        }

        /// <summary>
        /// Changes the volume to the requested level.
        /// </summary>
        /// <param name="volumeLevel">The desired level to set the volume to.</param>
        /// <param name="shouldMute">Whether or not the stream should be muted.</param>
        /// <param name="force">
        /// If true, sets the volume level regardless of whether or not it matches the current level.
        /// Otherwise, does not change the volume if it already matches the desired level.
        /// </param>
        private SetVolumeResult ChangeVolumeLocked(float volumeLevel, bool shouldMute, bool force = false)
        {
            // Callers must hold _changeVolumeLock; _volume is read and written here without
            // further synchronization.
            AudioSessionControl currentSession = _sessionControl;
            if (currentSession == null)
            {
                _log.Error("Tried to set volume when not connected to audio session.");
                return SetVolumeResult.ErrorNotConnected;
            }

            if (!VolumeUtils.IsInValidRange(volumeLevel))
            {
                _log.Error($"Invalid volume {volumeLevel}. Must be in the range [0.0, 1.0].");
                return SetVolumeResult.ErrorInvalidVolumeLevel;
            }
            bool levelChanged = false;
            bool muteChanged = false;
            try
            {
                if (force || _volume.IsMuted != shouldMute)
                {
                    // Mute is applied before level, so after a failure partway the result is
                    // ErrorWindowsException while _volume may already hold the new mute state.
                    currentSession.SimpleAudioVolume.SetMute(shouldMute, VolumeUtils.AudioSessionEventContext);
                    _volume.IsMuted = shouldMute;
                    muteChanged = true;
                }

                // LevelsAreEqual throws for an out-of-range _volume.Level, e.g. from
                // RecordWindowsVolumeUpdate; that exception is caught below and reported as a
                // Windows error.
                if (force || !VolumeUtils.LevelsAreEqual(_volume.Level, volumeLevel))
                {
                    currentSession.SimpleAudioVolume.SetVolume(volumeLevel, VolumeUtils.AudioSessionEventContext);

                    _volume.Level = volumeLevel;
                    levelChanged = true;
                }

                if (muteChanged && levelChanged)
                {
                    return SetVolumeResult.SuccessLevelAndMuteStateChanged;
                }

                if (muteChanged)
                {
                    return SetVolumeResult.SuccessMuteStateChanged;
                }

                if (levelChanged)
                {
                    return SetVolumeResult.SuccessLevelChanged;
                }

                return SetVolumeResult.SuccessNoChange;
            }
            catch (Exception e)
            {
                _log.Error($"Exception in Windows audio API call while setting volume: {e:full}");
                return SetVolumeResult.ErrorWindowsException;
            }
        }

        public Volume GetCurrentVolume()
        {
            using Lock _ = Lock.On(_changeVolumeLock);
            // A pending cached volume is reported in preference to the live one, since it is what
            // will be applied on the next connection.
            return _initialVolume?.Clone() ?? _volume.Clone();
        }

        public void SetInitialVolume(float volume, bool isMuted)
        {
            using (Lock.On(_changeVolumeLock))
            {
                // If the session is active, we set the volume immediately.
                if (_sessionControl != null)
                {
                    _log.Info("Session is active, setting initial game volume.");
                    ChangeVolumeLocked(volume, isMuted, force: true);
                    return;
                }
            }

            // Otherwise, we set the next volume on connection.
            _log.Info("Session is not active, caching initial volume.");
            Interlocked.Exchange(ref _initialVolume, new Volume { Level = volume, IsMuted = isMuted });
        }

        /// <summary>
        /// Keeps _volume matching what Windows reports so the no-change checks in
        /// ChangeVolumeLocked compare against the real session state. No range check is made.
        /// </summary>
        public void RecordWindowsVolumeUpdate(float volumeLevel, bool isMuted)
        {
            // This is to make sure the _volume is in-sync with Windows.
            using (Lock.On(_changeVolumeLock))
            {
                _volume.Level = volumeLevel;
                _volume.IsMuted = isMuted;
            }
        }

        public void Dispose()
        {
            // Only the first call tears down; later calls return immediately.
            if (!_disposed.CompareAndSet(expectedValue: false, newValue: true))
            {
                return;
            }

            DisconnectFromSession();

            // The session listener is disposed after disconnecting so it is no longer registered
            // with the session.
            Interlocked.Exchange(ref _sessionEventListener, null)?.Dispose();

            MMDeviceEnumerator enumerator = Interlocked.Exchange(ref _enumerator, null);
            AudioDeviceEventListener deviceEventListener = Interlocked.Exchange(
                ref _deviceEventListener,
                null);

            // Unregistering only if registration happened avoids calling into the enumerator with
            // a listener it never received.
            if (_registeredDeviceListener.GetAndSet(false))
            {
                try
                {
                    enumerator?.UnregisterEndpointNotificationCallback(deviceEventListener);
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to unregister endpoint notification callback: {e:full}");
                }
            }

            enumerator?.Dispose();
            deviceEventListener?.Dispose();
        }
    }
}
