namespace Google.Play.Games.DataStore;

/// <summary>
/// The stored accounts state, encrypted as one blob. A row that was never saved loads with empty values.
/// </summary>
public sealed class PersistedAccountsStateRowData
{
    /// <summary>Empty when nothing was stored.</summary>
    public byte[] EncryptedPersistedAccountsState { get; set; } = Array.Empty<byte>();
}
