namespace Google.Play.Games.DataStore;

/// <summary>
/// The stored application properties, encrypted as one blob. A row that was never saved loads with empty values.
/// </summary>
public sealed class PersistedApplicationPropertiesRowData
{
    /// <summary>Empty when nothing was stored.</summary>
    public byte[] EncryptedPersistedApplicationProperties { get; set; } = Array.Empty<byte>();
}
