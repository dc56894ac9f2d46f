using Google.Play.Games.Encryption;
using Google.Play.Games.Service.Encryption;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>Key files protected by the in-memory key (the program protects them through Windows).</summary>
internal sealed class KeyedEncryptionKeyManager : IEncryptionKeyManager
{
    private readonly IByteEncryptionManager _encryption;

    public KeyedEncryptionKeyManager(IByteEncryptionManager encryption) => _encryption = encryption;

    public async Task<byte[]> GenerateNewEncryptionKeyAsync(string keyPath, CancellationToken cancellationToken)
    {
        var key = EncryptionManager.GenerateKey();
        await SaveEncryptionKeyAsync(keyPath, key, cancellationToken);
        return key;
    }

    public async Task<(bool success, byte[]? data)> LoadEncryptionKeyAsync(string keyPath, CancellationToken cancellationToken) =>
        File.Exists(keyPath) ? (true, _encryption.Decrypt(await File.ReadAllBytesAsync(keyPath, cancellationToken))) : (false, null);

    public Task SaveEncryptionKeyAsync(string keyPath, byte[] key, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        return File.WriteAllBytesAsync(keyPath, _encryption.Encrypt(key), cancellationToken);
    }

    public Task<bool> DeleteEncryptionKeyAsync(string keyPath, CancellationToken cancellationToken)
    {
        File.Delete(keyPath);
        return Task.FromResult(true);
    }
}
