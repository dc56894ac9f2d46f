namespace Google.Hpe.Service.SecureEnv
{
    /// <summary>
    /// Defines the factory for SecureEnv communication units.
    /// </summary>
    public interface ISecureEnvCommUnitFactory
    {
        /// <summary>
        /// Creates a new SecureEnv communication unit.
        /// </summary>
        ISecureEnvCommUnit Create();
    }
}
