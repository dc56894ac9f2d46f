using System.Threading.Tasks;
using Google.Hpe.Signals.V1;

namespace Google.Hpe.Service.Security.Signals;

/// <summary>
/// Handles all ShapeShifter signals.
/// </summary>
public interface ISignalsServerModule
{
    /// <summary>
    /// IssueAndVerify signals.
    /// </summary>
    public Task<RpcResponseOrError<IssueSignalsResponse>> IssueAndVerifySignalsAsync(IssueSignalsRequest request, SignalsContext context = default);

    /// <summary>
    /// Report signals.
    /// </summary>
    public Task<RpcResponseOrError<ReportSignalsResponse>> ReportSignalsAsync(ReportSignalsRequest request, SignalsContext context = default);
}
