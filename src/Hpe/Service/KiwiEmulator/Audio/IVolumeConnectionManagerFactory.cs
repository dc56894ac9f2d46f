using System;
using System.Diagnostics.CodeAnalysis;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{
    /// <summary>
    /// Factory interface to create a IVolumeConnectionManager.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402", Justification = "Volume connection specific")]
    public interface IVolumeConnectionManagerFactory
    {
        /// <summary>
        /// Creates a new IVolumeConnectionManager.
        /// </summary>
        /// <param name="onVolumeChanged">The on volume changed 2nd callback signature.</param>
        /// <param name="onDisconnected">Disconnect or stop event.</param>
        /// <param name="onChannelVolumeChanged">Callback when channel volume changes.</param>
        /// <param name="onDeviceReconnected">Callback when a new audio device is connected.</param>
        /// <returns>A new instance of an IVolumeConnectionManager. </returns>
        IVolumeConnectionManager Create(
            Action<float, bool> onVolumeChanged,
            Action onDisconnected,
            Action onChannelVolumeChanged,
            Action onDeviceReconnected);
    }
}
