using System.Collections.Generic;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// The state of the app session module: the sessions its managers track.
    /// </summary>
    public sealed partial class AppSessionModuleState
    {
        /// <summary>
        /// Every tracked session, whatever its stage.
        /// </summary>
        public IEnumerable<AppSessionState> AppSessions() => AppSessionStates.Values;
    }
}
