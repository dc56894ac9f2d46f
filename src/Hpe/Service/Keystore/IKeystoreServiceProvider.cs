using Jab;

namespace Google.Hpe.Service.Keystore
{
    /// <summary>
    /// Registration of the keystore module and the factory of its controller.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(KeystoreModuleController.Factory))]
    [Singleton(typeof(IKeystoreModule), typeof(KeystoreModule))]
    public interface IKeystoreServiceProvider
    {
    }
}
