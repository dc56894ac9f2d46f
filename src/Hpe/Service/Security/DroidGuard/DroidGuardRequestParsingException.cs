/*
 * An exception type for DroidGuard request parsing errors; all three constructors forward to
 * Exception unchanged.
 */
using System;
namespace Google.Hpe.Service.Security.DroidGuard
{
    [Serializable]
    internal class DroidGuardRequestParsingException : Exception
    {
        public DroidGuardRequestParsingException()
        {
        }

        public DroidGuardRequestParsingException(string message) : base(message)
        {
        }

        /// <summary>
        /// Use this overload to wrap the lower-level error, keeping it as InnerException.
        /// </summary>
        public DroidGuardRequestParsingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
