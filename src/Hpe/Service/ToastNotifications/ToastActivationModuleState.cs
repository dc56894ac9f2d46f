using System;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// State of the toast activation module; the last activation time is kept in milliseconds.
    /// </summary>
    public sealed partial class ToastActivationModuleState
    {
        /// <summary>
        /// The time of the last toast activation, read from and written to
        /// <see cref="LastToastActivationTimestampMs"/>.
        /// </summary>
        public DateTimeOffset LastToastActivationTimestamp
        {
            get => DateTimeOffset.FromUnixTimeMilliseconds(LastToastActivationTimestampMs);
            set => LastToastActivationTimestampMs = value.ToUnixTimeMilliseconds();
        }
    }
}
