using System.IO;
using Google.Play.Games.Logging;
using Xunit;

namespace Google.Hpe.Service.Tests.Logging;

[Collection(LoggingCollection.Name)]
public sealed class LogUtilTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("logutil-test-").FullName;
    private readonly long _threshold = LogUtil.LogFileSizeThresholdForDeletion;

    public void Dispose()
    {
        LogUtil.LogFileSizeThresholdForDeletion = _threshold;
        Directory.Delete(_directory, recursive: true);
    }

    private string[] FileNames() => Directory.GetFiles(_directory).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public void OnlyFilesAboveTheThresholdAreBackedUp()
    {
        var large = Path.Combine(_directory, "large.log");
        var small = Path.Combine(_directory, "small.log");
        File.WriteAllText(large, new string('x', 20));
        File.WriteAllText(small, new string('x', 5));
        LogUtil.LogFileSizeThresholdForDeletion = 10;

        LogUtil.BackUpLogFileIfLarge(large);
        LogUtil.BackUpLogFileIfLarge(small);

        var names = FileNames();
        Assert.Equal(2, names.Length);
        Assert.Matches(@"^large-bkup-\d{8}-\d{6}-\d{3}\.log$", names[0]);
        Assert.Equal("small.log", names[1]);

        LogUtil.LogFileSizeThresholdForDeletion = long.MaxValue;
        File.WriteAllText(large, new string('x', 1000));
        LogUtil.BackUpLogFileIfLarge(large);
        Assert.Contains("large.log", FileNames());
    }

    [Fact]
    public void MarkedFilesAreKeptAndLaterBackedUpWithTheirFile()
    {
        var serial = Path.Combine(_directory, "serial.log");
        File.WriteAllText(serial, "boot output");
        LogUtil.LogFileSizeThresholdForDeletion = 5;

        var marked = LogUtil.AddCheckAndTimestampToLogFiles(serial, ".u.");
        Assert.False(File.Exists(serial));
        Assert.Matches(@"serial\.u\.\d{8}-\d{6}-\d{3}\.log$", marked);

        LogUtil.BackUpLogFileIfLarge(serial, ".u.");
        var name = Assert.Single(FileNames());
        Assert.Matches(@"^serial\.u\.\d{8}-\d{6}-\d{3}-bkup-\d{8}-\d{6}-\d{3}\.log$", name);

        LogUtil.DeleteIfPresent(Path.Combine(_directory, name));
        LogUtil.DeleteIfPresent(Path.Combine(_directory, name));
        Assert.Empty(FileNames());
    }
}
