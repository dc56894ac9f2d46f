namespace Google.Play.Games.DataStore;

/// <summary>
/// The stored background trace upload state, as serialized protobuf. A row that was never saved loads with empty values.
/// </summary>
public sealed class BackgroundTraceUploadStateRowData
{
    /// <summary>Empty when nothing was stored.</summary>
    public byte[] BackgroundTraceUploadState { get; set; } = Array.Empty<byte>();
}
