using Jab;

namespace Google.Hpe.Service.Keystore
{
    /// <summary>
    /// Registration of the factory of the keystore module's controllers.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(KeystoreModuleController.Factory))]
    public interface IKeystoreServiceProvider
    {
    }
}
