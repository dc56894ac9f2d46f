/*
 * Builds a new secure-environment communication unit, each backed by its own fresh named pipe
 * service.
 */
using Google.Play.Games.Ipc;
using Jab;

namespace Google.Hpe.Service.SecureEnv
{
    public class SecureEnvCommUnitFactory : ISecureEnvCommUnitFactory
    {
        public ISecureEnvCommUnit Create()
        {
            return new SecureEnvCommUnit(new NamedPipeService());
        }
    }
}
