namespace Google.Play.Games.DataStore;

/// <summary>
/// The stored Android users state, encrypted as one blob. A row that was never saved loads with empty values.
/// </summary>
public sealed class PersistedAndroidUsersStateRowData
{
    /// <summary>Empty when nothing was stored.</summary>
    public byte[] EncryptedPersistedAndroidUsersState { get; set; } = Array.Empty<byte>();
}
