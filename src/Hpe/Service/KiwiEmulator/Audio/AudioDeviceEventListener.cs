using System;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>
    /// Receives audio endpoint notifications from Windows and reports when a new default render
    /// device for the console role is connected, the device whose session volume the emulator
    /// controls. After disposal, late notifications are dropped.
    /// </summary>
    public sealed class AudioDeviceEventListener : IMMNotificationClient, IDisposable
    {
        private volatile Action? _onDeviceConnected;

        public AudioDeviceEventListener(Action onDeviceConnected)
        {
            _onDeviceConnected = onDeviceConnected;
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            if (flow == DataFlow.Render && role == Role.Console && !string.IsNullOrEmpty(defaultDeviceId))
            {
                _onDeviceConnected?.Invoke();
            }
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
        }

        public void OnDeviceAdded(string pwstrDeviceId)
        {
        }

        public void OnDeviceRemoved(string deviceId)
        {
        }

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
        }

        public void Dispose() => _onDeviceConnected = null;
    }
}
