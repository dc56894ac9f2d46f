using System.IO;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Feedback.LogFilesFinders;
using Google.Play.Games.Metrics;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Xunit;

namespace Google.Hpe.Service.Tests.Feedback;

public sealed class LogFilesCollectorTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"collector-test-{Guid.NewGuid():N}");
    private readonly string _logs;
    private readonly DirectoryInfo _report;

    public LogFilesCollectorTests()
    {
        _logs = Directory.CreateDirectory(Path.Combine(_root, "logs")).FullName;
        _report = Directory.CreateDirectory(Path.Combine(_root, "report"));
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task CopiesRedactedLogsButNotOldOnesNorBackupsOverTheSizeThreshold()
    {
        Write("Service.log", "user bob@example.com signed in", hoursAgo: 0);
        Write("Client.log", "stale", hoursAgo: 48);
        Write("Service-bkup-20260102-000000-000.log", new string('a', 60), hoursAgo: 1);
        Write("Service-bkup-20260101-000000-000.log", new string('b', 60), hoursAgo: 2);
        var recorder = CallRecorder.Of<IRecorderLogger>();
        var collector = new LogFilesCollector(new Properties(ageHours: 24, sizeBytes: 100),
            new ILogFilesFinder[]
            {
                new ServiceLogFilesFinder(_logs, _logs, "Service.log", "Client.log"), new BackedUpLogFilesFinder()
            },
            new PiiRedactor(), recorder);

        await collector.CollectOutputAsync(new LaunchFeedbackRequestData(), _report, new SessionDependentOutput(),
            CancellationToken.None);

        Assert.Equal(new[] { "Service-bkup-20260102-000000-000.log", "Service.log" },
            _report.GetFiles().Select(f => f.Name).Order());
        Assert.Equal("user <redacted> signed in", File.ReadAllText(Path.Combine(_report.FullName, "Service.log")));
        var skipped = Assert.Single(CallRecorder.Of(recorder).Calls);
        Assert.Equal((BattlestarEventCode)99, skipped.Args[0]);
    }

    [Fact]
    public async Task FallbackAddsTheFileOnlyWhenTheReportLacksIt()
    {
        Write("Service.log", "mail me at a@b.org", hoursAgo: 0);
        var fallback = new FallbackIfFileMissingCollector(_logs, "Service.log", new PiiRedactor());
        var reportCopy = Path.Combine(_report.FullName, "Service.log");

        await fallback.CollectOutputAsync(new LaunchFeedbackRequestData(), _report, new SessionDependentOutput(),
            CancellationToken.None);
        Assert.Equal("mail me at <redacted>", File.ReadAllText(reportCopy));

        File.WriteAllText(reportCopy, "collected before");
        await fallback.CollectOutputAsync(new LaunchFeedbackRequestData(), _report, new SessionDependentOutput(),
            CancellationToken.None);
        Assert.Equal("collected before", File.ReadAllText(reportCopy));
    }

    private void Write(string name, string text, int hoursAgo)
    {
        string path = Path.Combine(_logs, name);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursAgo));
    }

    private sealed class Properties : IFeedbackViewModelProperties
    {
        public Properties(long ageHours, long sizeBytes)
        {
            LogfileAgeThresholdHours = ageHours;
            InstallerLogfileAgeThresholdHours = ageHours;
            ReportSizeThresholdBytes = sizeBytes;
        }

        public string WindowsOsVersion => "10.0";
        public string WindowTitle => "Feedback";
        public FeedbackSource FeedbackSource => FeedbackSource.Gpgs;
        public long SystemInfoCollectionTimeoutMs => 1000;
        public long LogfileAgeThresholdHours { get; }
        public long InstallerLogfileAgeThresholdHours { get; }
        public long ReportSizeThresholdBytes { get; }
        public BattlestarEventCode LogsCollectionTimeoutEventCode => (BattlestarEventCode)97;
        public BattlestarEventCode FeedbackSubmittedEventCode => (BattlestarEventCode)98;
        public BattlestarEventCode FeedbackBackupLogsSkippedSizeLimitReachedEventCode => (BattlestarEventCode)99;
    }
}
