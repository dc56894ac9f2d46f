using System;
using System.Diagnostics.CodeAnalysis;
using Google.Hpe.Service.KiwiEmulator.Audio.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>Handles IAudioSessionControl and ISimpleAudioVolume connection and events.</summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402", Justification = "Volume connection specific")]
    public interface IVolumeConnectionManager : IDisposable
    {
        /// <summary>
        /// Results of attempting to connect to audio session and volume interfaces,
        /// for a specific windows process ID.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1309", Justification = "Volume connection specific")]
        public enum ConnectionResult : long
        {
            /// <summary>Successfully connected to the specific process voluem/audio session ID.</summary>
            Success = 1,

            /// <summary>Error in connecting because the specific process was not running.</summary>
            ErrorSessionNotFound,

            /// <summary>The interfaces were already connected, and shouldn't be reconnected.</summary>
            ErrorAlreadyConnected,

            /// <summary>An unrecoverable Windows exception occurred, and the controller is no
            /// longer functional.</summary>
            ErrorWindowsException,

            /// <summary>The interfaces were unable to connect because there is no audio output device
            /// connected to the Windows host.</summary>
            ErrorNoDeviceConnected,

            /// <summary>The manager has been disposed and can no longer be used. 
            /// This is a normal result during shutdown when the manager has been disposed but
            /// the audio controller is still running.</summary>
            ErrorDisposed
        }


        /// <summary>
        /// Result of disconnecting from the audio session. Like the other result enums here it
        /// starts at 1, so a default value of 0 never matches any named result. Disconnecting when
        /// there is no connection returns ErrorNoExistingConnection instead of throwing, so calling
        /// DisconnectFromSession more than once is harmless.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1403", Justification = "Volume connection specific")]
        public enum DisconnectionResult : long
        {
            /// <summary>Successfully disconnected from an existing audio session interface.</summary>
            Success = 1,

            /// <summary>Error because it was already disconnected.</summary>
            ErrorNoExistingConnection,
        }

        /// <summary>
        /// Results of attempting to set the volume level and mute state
        /// through the audio session and volume interfaces.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1404", Justification = "Volume connection specific")]
        public enum SetVolumeResult : long
        {
            /// <summary>Successfully updated the volume and/or the mute state. Both are no-ops.</summary>
            SuccessNoChange = 1,

            /// <summary>Successfully updated the volume. The mute state was no-oped.</summary>
            SuccessLevelChanged,

            /// <summary>Successfully updated the mute state. The volume was no-oped.</summary>
            SuccessMuteStateChanged,

            /// <summary>Successfully updated the volume level and the mute state.</summary>
            SuccessLevelAndMuteStateChanged,

            /// <summary>The manager has not connected to the audio session and volume interfaces,
            /// so volume cannot be updated.</summary>
            ErrorNotConnected,

            /// <summary>The volume setting requested cannot be cleanly converted between float and uint32.
            /// The conversion is invalid. Not a valid volume double.</summary>
            ErrorInvalidVolumeLevel,

            /// <summary>An unrecoverable Windows exception occurred while trying to set volume.</summary>
            ErrorWindowsException,
        }

        /// <summary> Connect to the audio session and volume interfaces,
        /// to control volume for a specific Windows process ID.</summary>
        /// <param name="processId"> Process identifier to control the volume for.</param>
        /// <param name="audioClientGuid">Audio session ID passed to IAudioSessionControl::SetGroupingParam.</param>
        /// <returns>A result indicating the outcome of the connection.</returns>
        ConnectionResult ConnectToSession(uint processId, string audioClientGuid);

        /// <summary> Disconnect the audio session interface.</summary>
        /// <returns>A result indicating the outcome of the disconnection.</returns>
        DisconnectionResult DisconnectFromSession();

        /// <summary> Determines whether the session control is available. </summary>
        /// <returns> true if the session control is available; otherwise, false. </returns>
        bool IsSessionControlAvailable();

        /// <summary> Changes the volume through the interface.</summary>
        /// <param name="volume">Volume level to set (from 0-1).</param>
        /// <param name="shouldMute">True to mute the audio, false to unmute.</param>
        /// <returns>A result indicating the outcome of the volume set operation.</returns>
        SetVolumeResult ChangeVolume(float volume, bool shouldMute);

        /// <summary> Gets the current volume and mute status from the audio session/volume interfaces.</summary>
        /// <returns> The current volume. </returns>
        Volume GetCurrentVolume();

        /// <summary> Sets initial volume (audio session and volume interfaces).</summary>
        /// <remarks>Host repeated callbacks of the same audio/mute state, without any state change
        /// will be suppressed.</remarks>
        /// <param name="volume">Volume level to set for audio (from 0-1).</param>
        /// <param name="isMuted">True to mute the audio, false to unmute.</param>
        void SetInitialVolume(float volume, bool isMuted);

        /// <summary> Record windows volume update. Prevent latency issues. </summary>
        /// <param name="volume">Volume level to set for audio (from 0-1).</param>
        /// <param name="shouldMute">True to mute the audio, false to unmute.</param>
        void RecordWindowsVolumeUpdate(float volume, bool shouldMute);
    }
}
