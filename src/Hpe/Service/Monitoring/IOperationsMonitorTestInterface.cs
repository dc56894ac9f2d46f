using Google.Hpe.Scoping;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Monitoring;

/// <summary>
/// Test-only interface for OperationsMonitor.
/// </summary>
internal interface IOperationsMonitorTestInterface : IScope
{
    /// <summary>
    /// Gets a task that represents the in-progress write of operations data.
    /// Empty if there is no write in progress.
    /// </summary>
    Task WriteOperationsDataTask { get; }
}
