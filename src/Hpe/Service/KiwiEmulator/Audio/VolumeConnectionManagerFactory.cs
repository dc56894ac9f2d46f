/*
 * Builds VolumeConnectionManager instances behind IVolumeConnectionManagerFactory; the constructor
 * gives the volume, disconnect and channel callbacks to a session listener and the device callback
 * to a device listener.
 */
using System;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    public class VolumeConnectionManagerFactory : IVolumeConnectionManagerFactory
    {
        public IVolumeConnectionManager Create(
            Action<float, bool> onVolumeChanged,
            Action onDisconnected,
            Action onChannelVolumeChanged,
            Action onDeviceReconnected)
        {
            return new VolumeConnectionManager(
                onVolumeChanged,
                onDisconnected,
                onChannelVolumeChanged,
                onDeviceReconnected);
        }
    }
}
