using System.Diagnostics;
using System.IO;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Feedback.LogFilesCollectors;

/// <summary>
/// Lists the software installed on the machine by other publishers than Microsoft (name,
/// version, publisher, from the uninstall entries of the machine and the user), to spot programs
/// known to interfere. The listing starts when the window is built and goes into each report as
/// a file.
/// </summary>
public class ThirdPartySoftwareInventoryCollector : ILogFilesCollector
{
    private const string InventoryFileName = "third_party_software.log";

    private const string ListInstalledSoftwareCommand =
        @"Get-ItemProperty 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*'," +
        @"'HKLM:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'," +
        @"'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*' -ErrorAction SilentlyContinue" +
        @" | Where-Object { $_.DisplayName -and $_.Publisher -notlike 'Microsoft*' }" +
        @" | Sort-Object DisplayName -Unique | Format-Table DisplayName, DisplayVersion, Publisher -AutoSize" +
        @" | Out-String -Width 4096";

    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IJobObject _jobObject;
    private FullOutputCapturingProcessWrapper? _process;
    private Task<string> _inventory = Task.FromResult(string.Empty);

    public ThirdPartySoftwareInventoryCollector(IJobObject jobObject)
    {
        _jobObject = Require.NotNull(jobObject);
    }

    public void Initialize()
    {
        try
        {
            var startInfo = new ProcessStartInfo("powershell")
            {
                Arguments = new ArgumentStringBuilder().Append("-NoProfile").Append("-NonInteractive")
                    .Append("-Command").Append(ListInstalledSoftwareCommand).ToString(),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            _process = new FullOutputCapturingProcessWrapper(_jobObject, startInfo);
            _process.Start();
            _inventory = _process.ReadAllStandardOutputAfterExitAsync();
        }
        catch (Exception ex)
        {
            _log.Error($"Software inventory not started: {ex}");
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
            string inventory = await _inventory.WaitAsync(cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(logDirectory.FullName, InventoryFileName), inventory.Trim(),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _log.Error($"Software inventory not added: {ex}");
        }
    }
}
