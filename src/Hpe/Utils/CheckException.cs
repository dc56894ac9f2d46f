using System;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Thrown by <see cref="Check"/> when an internal invariant or state expectation does not
    /// hold. Being an <see cref="InvalidOperationException"/>, it marks a call made in a wrong
    /// state rather than a bad argument.
    /// </summary>
    public class CheckException : InvalidOperationException
    {
        public CheckException(string message)
            : base(message)
        {
        }
    }
}
