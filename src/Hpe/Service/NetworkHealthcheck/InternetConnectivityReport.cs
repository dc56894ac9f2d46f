using System;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.NetworkHealthcheck
{
    /// <summary>
    /// Internet connectivity info.
    /// </summary>
    public class InternetConnectivityReport
    {
        /// <summary>
        /// Keeps a connectivity result together with the time it was produced.
        /// </summary>
        public InternetConnectivityReport(DateTimeOffset timestamp, PcsSystemHealthReport.Types.Connectivity connectivity)
        {
            // Both values are set once here and never change, so a newer result needs a new
            // report.
            Connectivity = connectivity;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Timestamp of this connectivity report.
        /// </summary>
        public DateTimeOffset Timestamp { get; }

        /// <summary>
        /// Last successfully set connectivity status. Status remains until a
        /// successful connectivity change.
        /// </summary>
        public PcsSystemHealthReport.Types.Connectivity Connectivity { get; }
    }
}
