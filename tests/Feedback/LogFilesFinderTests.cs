using System.IO;
using Google.Play.Games.Feedback.LogFilesFinders;
using Xunit;

namespace Google.Hpe.Service.Tests.Feedback;

public sealed class LogFilesFinderTests : IDisposable
{
    private readonly string _logDirectory =
        Path.Combine(Path.GetTempPath(), $"finder-test-{Guid.NewGuid():N}");

    public LogFilesFinderTests()
    {
        Directory.CreateDirectory(Path.Combine(_logDirectory, "emulator"));
    }

    public void Dispose() => Directory.Delete(_logDirectory, true);

    [Fact]
    public void DirectoryFinderListsOnlyMatchingFilesNewestFirst()
    {
        Touch("Overlay.log", minutesAgo: 10);
        Touch("Overlay-bkup-20260101.log", minutesAgo: 1);
        Touch("Overlay.txt");
        Touch("Service.log");

        var found = DirectoryBasedLogFilesFinder.GetOverlayLogFileFinder(_logDirectory).FindLogFiles(Array.Empty<FileInfo>());

        Assert.Equal(new[] { "Overlay-bkup-20260101.log", "Overlay.log" }, found.Select(f => f.Name));
        Assert.Empty(new DirectoryBasedLogFilesFinder(Path.Combine(_logDirectory, "missing"), "*.log")
            .FindLogFiles(Array.Empty<FileInfo>()));
    }

    [Fact]
    public void CurrentLogFindersLeaveBackupsToTheBackedUpFinder()
    {
        Touch("Service.log");
        Touch("Service-bkup-20260101-000000-000.log");
        Touch("Client-bkup-20260101-000000-000.log");
        Touch(Path.Combine("emulator", "kernel.log"));
        Touch(Path.Combine("emulator", "kernel-bkup-20260101-000000-000.log"));
        Touch(Path.Combine("emulator", "gpu_crash.dmp"));
        Touch("emulator_serial.log");
        Touch("emulator_serial_chk_20260101.log");
        Touch("emulator_serial_chk_20260101-bkup-20260102-000000-000.log");

        var current = new List<FileInfo>();
        current.AddRange(new ServiceLogFilesFinder(_logDirectory, _logDirectory, "Service.log", "Client.log")
            .FindLogFiles(current));
        current.AddRange(new EmulatorLogFilesFinder(_logDirectory, "emulator").FindLogFiles(current));
        current.AddRange(new AndroidSerialLogFilesFinder(_logDirectory, "emulator_serial.log").FindLogFiles(current));
        var backups = new BackedUpLogFilesFinder().FindLogFiles(current);

        Assert.Equal(
            new[] { "Service.log", "kernel.log", "emulator_serial.log", "emulator_serial_chk_20260101.log" }.Order(),
            current.Select(f => f.Name).Order());
        // Client.log has no current file, so its backup is not listed.
        Assert.Equal(
            new[]
            {
                "Service-bkup-20260101-000000-000.log", "kernel-bkup-20260101-000000-000.log",
                "emulator_serial_chk_20260101-bkup-20260102-000000-000.log"
            }.Order(),
            backups.Select(f => f.Name).Order());
    }

    private void Touch(string relativePath, int minutesAgo = 0)
    {
        string path = Path.Combine(_logDirectory, relativePath);
        File.WriteAllText(path, relativePath);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
    }
}
