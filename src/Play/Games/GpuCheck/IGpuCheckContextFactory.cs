using System.Threading;

namespace Google.Play.Games.GpuCheck;

/// <summary>
/// Starts the GPU-check process, each time with a pipe of its own to send its results over.
/// </summary>
public interface IGpuCheckContextFactory
{
    /// <summary>Starts a run; <paramref name="cancellationToken"/> ends it.</summary>
    GpuCheckContext Create(CancellationToken cancellationToken);
}
