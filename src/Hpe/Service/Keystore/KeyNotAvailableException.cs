using System;

namespace Google.Hpe.Service.Keystore
{
    /// <summary>
    /// The key of a type could be neither loaded (locally or from the server) nor created.
    /// </summary>
    public class KeyNotAvailableException : Exception
    {
        public KeyNotAvailableException(string message) : base(message)
        {
        }
    }
}
