/*
 * Holds either a successful signals report or an error kind with a message and optional code,
 * chosen by which constructor runs; Ok tells which, and each accessor throws
 * InvalidOperationException when read on the wrong side.
 */
using Google.Hpe.Signals.V1;
using Google.Hpe.Utils;
using System;

namespace Google.Hpe.Service.Security.Signals
{
    public class DroidGuardResultOrError
    {
        private readonly ReportSignalsResponse _result;
        private readonly SignalsError _error;
        private readonly string _message;
        private readonly int? _errorCode;

        /// <summary>
        /// Success side: the non-null check guarantees _result is set, which is what makes Ok true.
        /// </summary>
        public DroidGuardResultOrError(ReportSignalsResponse result)
        {
            _result = Require.NotNull(result);
        }

        /// <summary>
        /// Error side: _result stays null so Ok is false; the message must be non-null and defaults
        /// to empty, while the code may be absent.
        /// </summary>
        public DroidGuardResultOrError(SignalsError error, string message = "", int? errorCode = default)
        {
            _error = error;
            _message = Require.NotNull(message);
            _errorCode = errorCode;
        }

        /// <summary>
        /// Message tests _message instead of Ok, but only the error constructor sets _message, so
        /// on a success it is null and Message throws just like the other error accessors.
        /// </summary>
        public bool Ok => _result != null;

        /// <exception cref="InvalidOperationException">DroidGuard result is an error.</exception>
        public ReportSignalsResponse Result =>
            Ok ? _result : throw new InvalidOperationException("DroidGuard result is an error.");

        /// <exception cref="InvalidOperationException">DroidGuard result is not an error.</exception>
        public SignalsError Error =>
            Ok ? throw new InvalidOperationException("DroidGuard result is not an error.") : _error;
        
        /// <exception cref="InvalidOperationException">DroidGuard result is not an error.</exception>
        public int? ErrorCode =>
            Ok ? throw new InvalidOperationException("DroidGuard result is not an error.") : _errorCode;

        /// <exception cref="InvalidOperationException">DroidGuard result is not an error.</exception>
        public string Message =>
            _message ?? throw new InvalidOperationException("DroidGuard result is not an error.");
    }
}
