using Google.Play.Games.OmahaInteg;

namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
    /// <summary>
    /// The session info message (feedback_session_info.proto), with the install variant typed as
    /// the environment gives it.
    /// </summary>
    public sealed partial class SessionInfo
    {
        /// <summary>
        /// The installed package's variant, stored as <see cref="InstallVariantValue"/>.
        /// </summary>
        public InstallVariant InstallVariant
        {
            get => (InstallVariant)InstallVariantValue;
            set => InstallVariantValue = (int)value;
        }
    }
}
