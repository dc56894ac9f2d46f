namespace Google.Play.Games.Service.Encryption;

/// <summary>
/// Keeps encryption keys in local files, protected for the current Windows user.
/// </summary>
public interface IEncryptionKeyManager
{
    /// <summary>Creates a new random key, saves it at <paramref name="keyPath"/> and returns it.</summary>
    Task<byte[]> GenerateNewEncryptionKeyAsync(string keyPath, CancellationToken cancellationToken);

    /// <summary>
    /// Returns (true, key) for the key saved at <paramref name="keyPath"/>, (false, null) when
    /// there is none; throws <see cref="System.Security.Cryptography.CryptographicException"/>
    /// when the file can't be unprotected.
    /// </summary>
    Task<(bool success, byte[]? data)> LoadEncryptionKeyAsync(string keyPath, CancellationToken cancellationToken);

    /// <summary>Saves <paramref name="key"/> at <paramref name="keyPath"/>, replacing any file there.</summary>
    Task SaveEncryptionKeyAsync(string keyPath, byte[] key, CancellationToken cancellationToken);

    /// <summary>Deletes the key file; true if no file is left there.</summary>
    Task<bool> DeleteEncryptionKeyAsync(string keyPath, CancellationToken cancellationToken);
}
