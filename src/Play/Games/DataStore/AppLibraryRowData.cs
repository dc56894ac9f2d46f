namespace Google.Play.Games.DataStore;

/// <summary>
/// The stored app library state, encrypted as one blob. A row that was never saved loads with empty values.
/// </summary>
public sealed class AppLibraryRowData
{
    /// <summary>Empty when nothing was stored.</summary>
    public byte[] AppLibraryState { get; set; } = Array.Empty<byte>();
}
