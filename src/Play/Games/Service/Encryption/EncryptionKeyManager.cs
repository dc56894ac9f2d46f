using System.IO;
using Google.Play.Games.Encryption;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Service.Encryption;

/// <summary>
/// <see cref="IEncryptionKeyManager"/> over DPAPI-protected key files
/// (<see cref="EncryptionManager.WriteProtectedKey"/>); the file work runs on the thread pool.
/// </summary>
public class EncryptionKeyManager : IEncryptionKeyManager
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    public Task<byte[]> GenerateNewEncryptionKeyAsync(string keyPath, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            byte[] key = EncryptionManager.GenerateKey();
            EncryptionManager.WriteProtectedKey(keyPath, key);
            return key;
        }, cancellationToken);

    public Task<(bool success, byte[]? data)> LoadEncryptionKeyAsync(string keyPath,
        CancellationToken cancellationToken) =>
        Task.Run<(bool, byte[]?)>(() =>
            File.Exists(keyPath) ? (true, EncryptionManager.ReadProtectedKey(keyPath)) : (false, null),
            cancellationToken);

    public Task SaveEncryptionKeyAsync(string keyPath, byte[] key, CancellationToken cancellationToken) =>
        Task.Run(() => EncryptionManager.WriteProtectedKey(keyPath, key), cancellationToken);

    public Task<bool> DeleteEncryptionKeyAsync(string keyPath, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            try
            {
                File.Delete(keyPath);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warn($"Key file {keyPath} not deleted: {ex}");
                return false;
            }
        }, cancellationToken);
}
