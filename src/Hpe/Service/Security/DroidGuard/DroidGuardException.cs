/*
 * Defines an internal, serializable exception that carries an optional message and an optional
 * wrapped cause.
 */
using System;

namespace Google.Hpe.Service.Security.DroidGuard
{
    [Serializable]
    internal class DroidGuardException : Exception
    {
        public DroidGuardException()
        {
        }

        public DroidGuardException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception as InnerException, preserving its stack trace.
        /// </summary>
        public DroidGuardException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
