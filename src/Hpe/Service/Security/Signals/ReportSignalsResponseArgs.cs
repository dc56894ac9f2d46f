/*
 * Event data pairing a request nonce and request type with the outcome of collecting signals; the
 * nonce must be non-null, while the result is stored without a check.
 */
using Google.Hpe.Signals.V1;
using Google.Hpe.Utils;
using System;

namespace Google.Hpe.Service.Security.Signals
{
    /// <summary>
    /// Signals results arguments.
    /// </summary>
    public class ReportSignalsResponseArgs : EventArgs
    {
        public string Nonce { get; }

        public RequestType RequestType { get; }

        public SignalCollectionResult Result { get; }

        public ReportSignalsResponseArgs(string nonce, RequestType requestType, SignalCollectionResult result)
        {
            Nonce = Require.NotNull(nonce);
            RequestType = requestType;
            Result = result;
        }
    }
}
