using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.SecureEnv
{
    /// <summary>
    /// Controller for the SecureEnv communication unit.
    /// </summary>
    public interface ISecureEnvCommController : IDisposable
    {
        /// <summary>
        /// Activate the SecureEnv communication.
        /// </summary>
        Task ConnectAsync(bool enableSecureEnvKey, byte[]? key = null);
    }
}
