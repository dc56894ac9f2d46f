using Google.Play.Games.OmahaInteg;

namespace Google.Hpe.Service.SelfUpdate
{
    /// <summary>
    /// The self-update state, with the Omaha status as the updater's own enum.
    /// </summary>
    public sealed partial class SelfUpdateState
    {
        /// <summary>Where the Omaha update check or update stands.</summary>
        public OmahaUpdateStatus OmahaUpdateStatus
        {
            get => (OmahaUpdateStatus)OmahaUpdateStatusValue;
            set => OmahaUpdateStatusValue = (int)value;
        }
    }
}
