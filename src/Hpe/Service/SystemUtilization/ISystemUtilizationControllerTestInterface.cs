/*
 * Exposes to code inside the assembly how many monitors are active.
 */
namespace Google.Hpe.Service.SystemUtilization;

internal interface ISystemUtilizationControllerTestInterface
{
    int ActiveMonitorsCount { get; }
}
