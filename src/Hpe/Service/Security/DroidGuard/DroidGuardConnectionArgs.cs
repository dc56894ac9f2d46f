/*
 * Event arguments that carry one DroidGuard connection to handlers, stored as given without a null
 * check.
 */
using System;

namespace Google.Hpe.Service.Security.DroidGuard
{
    public sealed class DroidGuardConnectionArgs : EventArgs
    {
        public DroidGuardConnectionArgs(IDroidGuardCommController.IDroidGuardConnection connection)
        {
            Connection = connection;
        }

        public IDroidGuardCommController.IDroidGuardConnection Connection { get; }
    }
}
