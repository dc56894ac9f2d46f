using System.Threading;

namespace Google.Play.Games.GpuCheck;

/// <summary>
/// Starts runs of the GPU-check process.
/// </summary>
public interface IGpuCheckMessageRetriever
{
    /// <summary>Starts a run and returns the stream of its results.</summary>
    IGpuMessageResultTransport Create(CancellationToken cancellationToken);
}
