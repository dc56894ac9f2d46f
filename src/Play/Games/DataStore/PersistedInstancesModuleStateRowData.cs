namespace Google.Play.Games.DataStore;

/// <summary>
/// The stored instances state, encrypted as one blob. A row that was never saved loads with empty values.
/// </summary>
public sealed class PersistedInstancesModuleStateRowData
{
    /// <summary>Empty when nothing was stored.</summary>
    public byte[] EncryptedPersistedInstancesModuleState { get; set; } = Array.Empty<byte>();
}
