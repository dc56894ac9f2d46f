/*
 * Triggers a performance analysis report for a host display id. The token defaults to
 * CancellationToken.None.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.BackgroundTrace
{
    public interface IBackgroundTraceController
    {
        Task TriggerReportPerformanceAnalysisAsync(long hostDisplayId, CancellationToken cancellationToken = default);
    }
}
