/*
 * Event data wrapping one security trigger request, checked non-null at construction and exposed
 * read-only.
 */
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using System;

namespace Google.Hpe.Service.Security.Signals
{
    /// <summary>
    /// Security trigger arguments.
    /// </summary>
    public class SecurityTriggerArgs : EventArgs
    {
        public SecurityTriggerArgs(SecurityTrigger request)
        {
            Request = Require.NotNull(request);
        }

        public SecurityTrigger Request { get; }
    }
}
