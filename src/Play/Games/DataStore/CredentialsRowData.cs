namespace Google.Play.Games.DataStore;

/// <summary>
/// The stored sign-in credentials: encrypted, with the version of the format they were written in. A row that was never saved loads with empty values.
/// </summary>
public sealed class CredentialsRowData
{
    /// <summary>Empty when nothing was stored.</summary>
    public byte[] EncryptedCredentials { get; set; } = Array.Empty<byte>();

    /// <summary>0 when nothing was stored.</summary>
    public int AuthVersion { get; set; }
}
