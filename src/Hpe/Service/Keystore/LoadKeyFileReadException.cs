/*
 * Defines an exception that pairs a message with the underlying exception that caused it.
 */
namespace Google.Hpe.Service.Keystore
{
    using System;

    public class LoadKeyFileReadException : Exception
    {
        public LoadKeyFileReadException(string message, Exception inner) : base(message, inner)
        { 
        }
    }
}
