namespace Google.Hpe.Service.Util;

using Google.Hpe.HardwareInfo;

/// <summary>
/// Containing the match for a <see cref="GpuAdapter"/>.
/// </summary>
public record GpuAdapterFindResult
{
    /// <summary>
    /// A <c>GpuAdapter</c> that matches a <see cref="GpuDescription"/>.
    /// </summary>
    /// <param name="GpuAdapter">
    /// Gets the matching GPU adapter.
    /// </param>
    public record MatchingGpuAdapter(GpuAdapter GpuAdapter) : GpuAdapterFindResult;

    /// <summary>
    /// A generic description of a GPU.
    /// </summary>
    /// <param name="Description">Gets the description of a GPU.</param>
    public record GpuDescription(string Description) : GpuAdapterFindResult;
}
