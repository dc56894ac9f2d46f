using System.IO;
using System.Security.Cryptography;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Encryption;

/// <summary>
/// An <see cref="IByteEncryptionManager"/> whose key lives in a DPAPI-protected file (see
/// <see cref="EncryptionManager.ReadProtectedKey"/>). <see cref="Initialize"/> loads the key, or
/// creates and saves one when the file is missing; an unreadable file is replaced by a new key
/// (the data under the old key is then lost), except for
/// <see cref="EncryptionManager.ReadErrorDescriptor.TREAT_UNDECRYPTABLE_FILE_AS_FATAL"/>, where
/// it throws. Key and decryption failures are recorded with the given descriptor.
/// </summary>
public class EncryptionManagerWrapper : IByteEncryptionManager
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly string _keyPath;
    private readonly EncryptionManager.ReadErrorDescriptor _errorDescriptor;
    private readonly IRecorderLogger _recorderLogger;
    private EncryptionManager? _encryptionManager;

    public EncryptionManagerWrapper(string keyDirectory, string keyFileName,
        EncryptionManager.ReadErrorDescriptor errorDescriptor, IRecorderLogger recorderLogger)
    {
        _keyPath = Path.Combine(keyDirectory, keyFileName);
        _errorDescriptor = errorDescriptor;
        _recorderLogger = recorderLogger ?? throw new ArgumentNullException(nameof(recorderLogger));
    }

    public void Initialize()
    {
        if (_encryptionManager != null)
        {
            return;
        }

        byte[]? key = null;
        if (File.Exists(_keyPath))
        {
            try
            {
                key = EncryptionManager.ReadProtectedKey(_keyPath);
            }
            catch (CryptographicException ex)
            {
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.DecryptionErrorCrypto,
                    (long)_errorDescriptor);
                _log.Error($"Key file {_keyPath} can't be read: {ex}");
                if (_errorDescriptor == EncryptionManager.ReadErrorDescriptor.TREAT_UNDECRYPTABLE_FILE_AS_FATAL)
                {
                    throw;
                }
            }
        }

        if (key == null)
        {
            key = EncryptionManager.GenerateKey();
            try
            {
                EncryptionManager.WriteProtectedKey(_keyPath, key);
            }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
            {
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.EncryptionErrorCrypto,
                    (long)_errorDescriptor);
                _log.Error($"Key file {_keyPath} can't be written: {ex}");
                throw;
            }

            _log.Info($"Created a new key in {_keyPath}.");
        }

        _encryptionManager = new EncryptionManager(key);
    }

    public byte[] Encrypt(byte[] data) => Initialized.Encrypt(data);

    public byte[] Decrypt(byte[] data)
    {
        try
        {
            return Initialized.Decrypt(data);
        }
        catch (CryptographicException)
        {
            _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.DecryptionErrorCrypto,
                (long)_errorDescriptor);
            throw;
        }
    }

    private EncryptionManager Initialized =>
        _encryptionManager ?? throw new InvalidOperationException($"{nameof(Initialize)} was not called.");
}
