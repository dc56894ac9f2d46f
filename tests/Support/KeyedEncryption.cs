using Google.Play.Games.Encryption;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>Encrypts under a key held in memory (the key file of the program is protected by Windows).</summary>
internal sealed class KeyedEncryption : IByteEncryptionManager
{
    private readonly EncryptionManager _manager;

    public KeyedEncryption(byte[] key) => _manager = new EncryptionManager(key);

    public void Initialize()
    {
    }

    public byte[] Encrypt(byte[] data) => _manager.Encrypt(data);

    public byte[] Decrypt(byte[] data) => _manager.Decrypt(data);
}
