using System.Collections.Generic;
using System.Linq;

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

        /// <summary>Whether some session is starting or running.</summary>
        public bool HasActiveSession() => AppSessionStates.Values.Any(session => session.IsActive());
    }
}
