namespace Google.Hpe.Service.Keystore
{
    /// <summary>
    /// An encryption key handed out by the keystore: its raw bytes. One instance is cached per key
    /// type and shared by every caller.
    /// </summary>
    public sealed class EncryptionKey
    {
        public byte[] KeyBytes { get; init; } = System.Array.Empty<byte>();
    }
}
