using System;
using NAudio.CoreAudioApi.Interfaces;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>
    /// Receives the events of the Windows audio session the emulator plays into and passes the
    /// volume, channel volume and disconnection events on to the volume connection manager.
    /// After disposal, late events from Windows are dropped.
    /// </summary>
    public sealed class AudioSessionEventListener : IAudioSessionEventsHandler, IDisposable
    {
        private volatile Action<float, bool>? _onVolumeChanged;
        private volatile Action? _onDisconnected;
        private volatile Action? _onChannelVolumeChanged;

        public AudioSessionEventListener(Action<float, bool> onVolumeChanged, Action onDisconnected,
            Action onChannelVolumeChanged)
        {
            _onVolumeChanged = onVolumeChanged;
            _onDisconnected = onDisconnected;
            _onChannelVolumeChanged = onChannelVolumeChanged;
        }

        public void OnVolumeChanged(float volume, bool isMuted) => _onVolumeChanged?.Invoke(volume, isMuted);

        public void OnChannelVolumeChanged(uint channelCount, IntPtr newVolumes, uint channelIndex) =>
            _onChannelVolumeChanged?.Invoke();

        public void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason) => _onDisconnected?.Invoke();

        public void OnDisplayNameChanged(string displayName)
        {
        }

        public void OnIconPathChanged(string iconPath)
        {
        }

        public void OnGroupingParamChanged(ref Guid groupingId)
        {
        }

        public void OnStateChanged(NAudio.CoreAudioApi.Interfaces.AudioSessionState state)
        {
        }

        public void Dispose()
        {
            _onVolumeChanged = null;
            _onDisconnected = null;
            _onChannelVolumeChanged = null;
        }
    }
}
