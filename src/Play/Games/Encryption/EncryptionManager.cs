using System.IO;
using System.Security.Cryptography;

namespace Google.Play.Games.Encryption;

/// <summary>
/// Encrypts and decrypts byte blobs with AES-GCM under one 256-bit key, and keeps such keys in
/// files protected by Windows DPAPI for the current user. An encrypted blob is
/// nonce (12 bytes) | tag (16 bytes) | ciphertext; a wrong key or a changed byte makes
/// <see cref="Decrypt"/> throw <see cref="CryptographicException"/>.
/// </summary>
public class EncryptionManager
{
    /// <summary>Length of a key in bytes (AES-256).</summary>
    public const int KeySizeBytes = 32;

    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    private readonly byte[] _key;

    /// <summary>
    /// Which stored data a read or key error concerns, recorded as the event's descriptor. The
    /// values are stable, as they are sent with the metrics.
    /// </summary>
    public enum ReadErrorDescriptor
    {
        /// <summary>Credentials and accounts; the user has to sign in again.</summary>
        ShowLoginDialog = 1,

        /// <summary>The persisted Android users state.</summary>
        ErrorReadingAndroidUserstate = 2,

        /// <summary>The persisted application properties.</summary>
        LOAD_APPLICATION_PROPERTIES_ERROR = 3,

        /// <summary>
        /// Data that must not be silently replaced: an unreadable key file fails initialization
        /// instead of being replaced by a new key.
        /// </summary>
        TREAT_UNDECRYPTABLE_FILE_AS_FATAL = 4,

        /// <summary>The app library cache.</summary>
        AppLibraryCacheFileReadErrors = 5,

        /// <summary>The secure environment key.</summary>
        SecureEnvKeyOpenKey = 6,
    }

    /// <param name="key">A key of <see cref="KeySizeBytes"/> bytes.</param>
    public EncryptionManager(byte[] key)
    {
        if (key == null || key.Length != KeySizeBytes)
        {
            throw new ArgumentException($"Key must be {KeySizeBytes} bytes.", nameof(key));
        }

        _key = (byte[])key.Clone();
    }

    /// <summary>Returns a new random key.</summary>
    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(KeySizeBytes);

    /// <summary>
    /// Reads a key file written by <see cref="WriteProtectedKey"/>. Throws
    /// <see cref="FileNotFoundException"/> when it is missing and
    /// <see cref="CryptographicException"/> when DPAPI can't unprotect it (another user or
    /// machine, or a damaged file).
    /// </summary>
    public static byte[] ReadProtectedKey(string keyPath)
    {
        byte[] key = ProtectedData.Unprotect(File.ReadAllBytes(keyPath), null, DataProtectionScope.CurrentUser);
        if (key.Length != KeySizeBytes)
        {
            throw new CryptographicException($"Key file {keyPath} holds {key.Length} bytes, not {KeySizeBytes}.");
        }

        return key;
    }

    /// <summary>
    /// Writes <paramref name="key"/> protected by DPAPI for the current user, replacing any file
    /// there; the directory is created if needed.
    /// </summary>
    public static void WriteProtectedKey(string keyPath, byte[] key)
    {
        byte[] protectedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyPath))!);
        File.WriteAllBytes(keyPath, protectedKey);
    }

    /// <summary>Encrypts <paramref name="plaintext"/> with a fresh random nonce.</summary>
    public byte[] Encrypt(byte[] plaintext)
    {
        var result = new byte[NonceSizeBytes + TagSizeBytes + plaintext.Length];
        Span<byte> nonce = result.AsSpan(0, NonceSizeBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key);
        aes.Encrypt(nonce, plaintext, result.AsSpan(NonceSizeBytes + TagSizeBytes),
            result.AsSpan(NonceSizeBytes, TagSizeBytes));
        return result;
    }

    /// <summary>
    /// Decrypts a blob made by <see cref="Encrypt"/> under the same key; throws
    /// <see cref="CryptographicException"/> if the blob is too short, was changed or was made
    /// under another key.
    /// </summary>
    public byte[] Decrypt(byte[] encrypted)
    {
        if (encrypted.Length < NonceSizeBytes + TagSizeBytes)
        {
            throw new CryptographicException("Encrypted data is too short.");
        }

        var plaintext = new byte[encrypted.Length - NonceSizeBytes - TagSizeBytes];
        using var aes = new AesGcm(_key);
        aes.Decrypt(encrypted.AsSpan(0, NonceSizeBytes), encrypted.AsSpan(NonceSizeBytes + TagSizeBytes),
            encrypted.AsSpan(NonceSizeBytes, TagSizeBytes), plaintext);
        return plaintext;
    }
}
