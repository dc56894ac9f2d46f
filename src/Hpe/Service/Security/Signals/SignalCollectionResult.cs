using Google.Hpe.Signals.V1;
using Grpc.Core;
using System;

namespace Google.Hpe.Service.Security.Signals
{
    /// <summary>
    /// Signals execution result container.
    /// </summary>
    public class SignalCollectionResult
    {
        /// <summary>
        /// The response must not be null, since Ok is derived from it being present.
        /// </summary>
        public SignalCollectionResult(ReportSignalsResponse result)
        {
            _result = Utils.Require.NotNull(result);
            _error = default;
        }

        public SignalCollectionResult(SignalsError error, RpcError rpcError)
        {
            _result = null;
            // Copies the code and detail out of the RPC error, so later changes to that error do
            // not affect this result.
            _error = new SignalExecutionError(error, rpcError.ErrorCode, rpcError.Detail);
        }

        public SignalCollectionResult(SignalsError error, StatusCode statusCode, string errorDetail = "")
        {
            _result = null;
            _error = new SignalExecutionError(error, statusCode, errorDetail);
        }

        /// <summary>
        /// Error constructors leave the result null, so Ok is false for them.
        /// </summary>
        public bool Ok => _result != null;

        /// <exception cref="InvalidOperationException">Execution result is an error.</exception>
        public ReportSignalsResponse Response => Ok ? _result : throw new InvalidOperationException("Execution result is an error.");
        
        /// <exception cref="InvalidOperationException">Execution result is not an error.</exception>
        public SignalExecutionError Error => !Ok ? _error : throw new InvalidOperationException("Execution result is not an error.");
        
        /// <summary>
        /// 0 when the signals were reported, else the error's gRPC status code (Unknown if it carried OK).
        /// </summary>
        public int ReturnCode => Ok ? 0 : (int)(_error.Code == StatusCode.OK ? StatusCode.Unknown : _error.Code);

        /// <summary>
        /// The error's kind and detail; empty when the signals were reported.
        /// </summary>
        public string Message => Ok ? "" : $"{_error.Error}: {_error.Detail}";

        /// <summary>
        /// The response as JSON; "{}" for an error.
        /// </summary>
        public string GetOutputsJson() => Ok ? Google.Protobuf.JsonFormatter.Default.Format(_result) : "{}";

        /// <summary>
        /// Combines the signals error kind with the gRPC status and detail.
        /// </summary>
        public struct SignalExecutionError
        {
            public SignalsError Error { get; }

            public StatusCode Code { get; }

            public string Detail { get; }

            public SignalExecutionError(SignalsError error, StatusCode code, string detail)
            {
                Error = error;
                Code = code;
                Detail = detail;
            }
        }

        private readonly ReportSignalsResponse _result;
        private readonly SignalExecutionError _error;
    }
}
