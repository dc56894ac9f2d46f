using System.Threading;

namespace Google.Play.Games.GpuCheck;

/// <summary>
/// Starts runs of the GPU-check process through <see cref="IGpuCheckContextFactory"/>.
/// </summary>
public sealed class GpuCheckMessageRetriever : IGpuCheckMessageRetriever
{
    private readonly IGpuCheckContextFactory _contextFactory;

    public GpuCheckMessageRetriever(IGpuCheckContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public IGpuMessageResultTransport Create(CancellationToken cancellationToken) =>
        _contextFactory.Create(cancellationToken);
}
