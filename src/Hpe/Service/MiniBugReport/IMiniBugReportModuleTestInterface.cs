using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.MiniBugReport;

/// <summary>
/// Test-only interface for the mini bug report module.
/// </summary>
internal interface IMiniBugReportModuleTestInterface : IMiniBugReportModule
{
    /// <summary>
    /// Gets the mini bug report source matching the given string.
    /// </summary>
    MiniBugReportSource GetMiniBugReportSourceForString(string s);

    /// <summary>
    /// Creates a request to collect a mini bug report.
    /// </summary>
    CollectMiniBugReportRequest CreateCollectMiniBugReportRequest(string id, string dumpSources);
}
