/*
 * Defines an empty reason type that supplies itself as the type argument to SingletonReason.
 */
using Google.Hpe.Scoping;

namespace Google.Hpe.Service
{
    public class AppShutdownReason : SingletonReason<AppShutdownReason>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AppShutdownReason()
        {
        }
    }
}
