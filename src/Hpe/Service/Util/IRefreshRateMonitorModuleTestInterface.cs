namespace Google.Hpe.Service.Util;

using System.Threading.Tasks;

/// <summary>
/// Test interface for the refresh rate monitor module.
/// </summary>
internal interface IRefreshRateMonitorModuleTestInterface
{
    /// <summary>
    /// Waits until the module has no pending work.
    /// </summary>
    Task WaitUntilIdleAsync();
}
