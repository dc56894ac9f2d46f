using Jab;

namespace Google.Play.Games.Service.Encryption
{
    /// <summary>
    /// Registrations of the encryption key manager.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IEncryptionKeyManager), typeof(EncryptionKeyManager))]
    public interface IEncryptionServiceProvider
    {
    }
}
