using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Shared.V1;

namespace Google.Play.Games.GpuCheck;

/// <summary>
/// The stream of results one run of the GPU-check process sends; disposing it ends the run.
/// </summary>
public interface IGpuMessageResultTransport : IAsyncDisposable
{
    /// <summary>The next result; null when the stream has ended.</summary>
    Task<GpuCheckMessageResult?> ReadNextMessageAsync(CancellationToken cancellationToken);
}
