using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.MiniBugReport;

/// <summary>
/// Defines contract for mini bug report collection.
/// </summary>
public interface IMiniBugReportModule
{
    /// <summary>
    /// Launches bug report collection and returns its path.
    /// </summary>
    public Task<string> LaunchCollectionAsync(CancellationToken cancellationToken);
}
