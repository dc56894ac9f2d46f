/*
 * Sealed event arguments that hold a MiniBugReportResult. It is passed through NotNull() at
 * construction and exposed read-only as Result.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public sealed class MiniBugReportResultArgs : EventArgs
    {
        public MiniBugReportResultArgs(MiniBugReportResult result)
        {
            Result = result.NotNull();
        }

        public MiniBugReportResult Result { get; }
    }
}
