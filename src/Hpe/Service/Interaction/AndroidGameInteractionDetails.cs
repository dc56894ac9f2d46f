using System;

namespace Google.Hpe.Service.Interaction
{
    /// <summary>
    /// Details of one game launch, install or uninstall: its session GUID and last update time are
    /// kept as text and as milliseconds since the Unix epoch.
    /// </summary>
    public sealed partial class AndroidGameInteractionDetails
    {
        /// <summary>
        /// The session the interaction belongs to; <see cref="Guid.Empty"/> when none is stored.
        /// </summary>
        public Guid SessionGuid
        {
            get => Guid.TryParse(SessionGuidString, out var guid) ? guid : Guid.Empty;
            set => SessionGuidString = value.ToString();
        }

        /// <summary>
        /// When the interaction last changed, in UTC.
        /// </summary>
        public DateTimeOffset UpdateTime
        {
            get => DateTimeOffset.FromUnixTimeMilliseconds(UpdateTimeMs);
            set => UpdateTimeMs = value.ToUnixTimeMilliseconds();
        }
    }
}
