/*
 * Value type holding either an RPC response or an RpcError, with _isError recording which
 * constructor ran; Ok reads that flag, and each getter throws InvalidOperationException when
 * called on the wrong side.
 */
using Google.Hpe.Utils;
using Grpc.Core;
using System;

namespace Google.Hpe.Service.Security.Signals
{
    public struct RpcResponseOrError<TResponse> where TResponse : class
    {
        public RpcResponseOrError(TResponse response)
        {
            _response = Require.NotNull(response);
            _error = default;
            _isError = false;
        }

        /// <summary>
        /// Unlike the response constructor, this one stores the error without a null check.
        /// </summary>
        public RpcResponseOrError(RpcError error)
        {
            _response = default;
            _error = error;
            _isError = true;
        }

        /// <summary>
        /// Shortcut that builds the RpcError from a status code and detail, so
        /// (StatusCode.NotFound, "missing") gives ErrorCode NotFound and Detail "missing".
        /// </summary>
        public RpcResponseOrError(StatusCode statusCode, string errorDetail = "")
        {
            _response = default;
            _error = new RpcError { ErrorCode = statusCode, Detail = errorDetail };
            _isError = true;
        }

        public bool Ok => !_isError;
        
        /// <exception cref="InvalidOperationException">The RPC returned an error.</exception>
        public TResponse GetResponse()
        {
            if (_isError)
            {
                throw new InvalidOperationException("RPC returned an error.");
            }

            return _response;
        }
        
        /// <exception cref="InvalidOperationException">The RPC did not return an error.</exception>
        public RpcError GetError()
        {
            if (!_isError)
            {
                throw new InvalidOperationException("RPC did not return an error.");
            }
            
            return _error;
        }

        private readonly TResponse _response;
        private readonly RpcError _error;
        private readonly bool _isError;
    }
}
