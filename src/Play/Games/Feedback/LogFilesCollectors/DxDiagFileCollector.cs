using System.Diagnostics;
using System.IO;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Feedback.LogFilesCollectors;

/// <summary>
/// Runs dxdiag when the window is built (it takes a while) to save its text report in the user
/// data directory, and adds that report, redacted, to each feedback report.
/// </summary>
public class DxDiagFileCollector : ILogFilesCollector
{
    private const string DxDiagFileName = "dxdiag.log";

    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly string _reportPath;
    private readonly IJobObject _jobObject;
    private readonly PiiRedactor _piiRedactor;
    private SimpleProcessWrapper? _process;
    private Task _reportWritten = Task.CompletedTask;

    public DxDiagFileCollector(string localAppDataDir, IJobObject jobObject, PiiRedactor piiRedactor)
    {
        _reportPath = Path.Combine(Require.NotEmpty(localAppDataDir), "dxdiag.txt");
        _jobObject = Require.NotNull(jobObject);
        _piiRedactor = Require.NotNull(piiRedactor);
    }

    public void Initialize()
    {
        try
        {
            // A report left by an earlier run must not pass for this one.
            File.Delete(_reportPath);
            var startInfo = new ProcessStartInfo("dxdiag")
            {
                Arguments = new ArgumentStringBuilder().Append("/dontskip").Append("/whql:off").Append("/t")
                    .Append(_reportPath).ToString(),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            _process = new SimpleProcessWrapper(_jobObject, startInfo);
            _process.Start();
            _reportWritten = _process.WaitForExitAsync();
        }
        catch (Exception ex)
        {
            _log.Error($"dxdiag not started: {ex}");
        }
    }

    public void Dispose()
    {
        _process?.Dispose();
    }

    public async Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory,
        SessionDependentOutput sessionDependentOutput, CancellationToken cancellationToken)
    {
        try
        {
            await _reportWritten.WaitAsync(cancellationToken);
            if (!File.Exists(_reportPath))
            {
                _log.Warn("dxdiag wrote no report.");
                return;
            }

            string report = _piiRedactor.Redact(FileUtil.ReadAllTextWithoutLocking(_reportPath));
            await File.WriteAllTextAsync(Path.Combine(logDirectory.FullName, DxDiagFileName), report,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _log.Error($"dxdiag report not added: {ex}");
        }
    }
}
