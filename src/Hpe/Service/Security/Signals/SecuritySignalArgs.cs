/*
 * Event data carrying a security signal request, which must be non-null, together with a Component
 * value stored without a check.
 */
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using System;

namespace Google.Hpe.Service.Security.Signals
{
    /// <summary>
    /// Security signal arguments.
    /// </summary>
    public class SecuritySignalArgs : EventArgs
    {
        public SecuritySignalArgs(Component component, SecuritySignal request)
        {
            Component = component;
            Request = Require.NotNull(request);
        }

        public SecuritySignal Request { get; }

        public Component Component { get; }
    }
}
