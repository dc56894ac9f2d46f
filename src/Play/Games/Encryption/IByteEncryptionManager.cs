namespace Google.Play.Games.Encryption;

/// <summary>
/// Encrypts the byte blobs a storage persists, under a key it sets up in
/// <see cref="Initialize"/>.
/// </summary>
public interface IByteEncryptionManager
{
    /// <summary>
    /// Loads or creates the key; must run before <see cref="Encrypt"/> and
    /// <see cref="Decrypt"/>. Throws if no usable key can be set up.
    /// </summary>
    void Initialize();

    /// <summary>Returns <paramref name="data"/> encrypted.</summary>
    byte[] Encrypt(byte[] data);

    /// <summary>
    /// Returns the plaintext of data made by <see cref="Encrypt"/> under the same key; throws
    /// <see cref="System.Security.Cryptography.CryptographicException"/> otherwise.
    /// </summary>
    byte[] Decrypt(byte[] data);
}
