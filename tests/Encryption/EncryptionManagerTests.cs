using System.Security.Cryptography;
using System.Text;
using Google.Play.Games.Encryption;
using Xunit;

namespace Google.Hpe.Service.Tests.Encryption;

public sealed class EncryptionManagerTests
{
    private static readonly byte[] Plaintext = Encoding.UTF8.GetBytes("persisted accounts state");

    [Fact]
    public void EncryptedBytesDecryptToThePlaintextAndDifferEachTime()
    {
        var manager = new EncryptionManager(EncryptionManager.GenerateKey());

        byte[] first = manager.Encrypt(Plaintext);
        byte[] second = manager.Encrypt(Plaintext);

        Assert.Equal(Plaintext, manager.Decrypt(first));
        Assert.Equal(Plaintext, manager.Decrypt(second));
        Assert.NotEqual(first, second);
        Assert.DoesNotContain("accounts", Encoding.UTF8.GetString(first));
    }

    [Fact]
    public void DecryptFailsUnderAnotherKeyAndOnChangedOrCutBytes()
    {
        var manager = new EncryptionManager(EncryptionManager.GenerateKey());
        byte[] encrypted = manager.Encrypt(Plaintext);

        var otherKey = new EncryptionManager(EncryptionManager.GenerateKey());
        Assert.ThrowsAny<CryptographicException>(() => otherKey.Decrypt(encrypted));

        byte[] tampered = (byte[])encrypted.Clone();
        tampered[^1] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => manager.Decrypt(tampered));

        Assert.ThrowsAny<CryptographicException>(() => manager.Decrypt(encrypted[..20]));
    }
}
