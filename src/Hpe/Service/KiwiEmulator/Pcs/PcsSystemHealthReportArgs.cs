/*
 * Event payload for PcsSystemHealthReportReceived, holding a report checked by Require.NotNull
 * when constructed.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public sealed class PcsSystemHealthReportArgs : EventArgs
    {
        public PcsSystemHealthReportArgs(PcsSystemHealthReport report)
        {
            Report = Require.NotNull(report);
        }

        public PcsSystemHealthReport Report { get; }
    }
}
