using System.IO;
using Google.Play.Games.Logging;
using Xunit;

namespace Google.Hpe.Service.Tests.Logging;

[Collection(LoggingCollection.Name)]
public sealed class LoggerTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"logger-test-{Guid.NewGuid():N}.log");
    private readonly FileLogWriter _writer;

    public LoggerTests()
    {
        _writer = new FileLogWriter(_path);
        Logger.AddWriter(_writer);
        Logger.AddStandardGlobalFormatHandlers();
    }

    public void Dispose()
    {
        Logger.RemoveWriter(_writer);
        _writer.Close();
        File.Delete(_path);
    }

    private string[] FlushedLines()
    {
        Logger.Flush();
        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd().Split(Environment.NewLine);
    }

    [Fact]
    public void LinesReachTheInstalledWriterWithLevelTagAndJoinedParts()
    {
        var log = Logger.ForTag("Tagged");
        var count = 3;

        log.Info("--", $"started with {count} workers", "now --");
        log.Warn($"physical", $"RAM");
        log.Error(System.Runtime.CompilerServices.FormattableStringFactory.Create("{0} failed", "job"));

        var lines = FlushedLines();
        Assert.Contains(lines, l => l.EndsWith(" I Tagged: -- started with 3 workers now --"));
        Assert.Contains(lines, l => l.EndsWith(" W Tagged: physical RAM"));
        Assert.Contains(lines, l => l.EndsWith(" E Tagged: job failed"));
    }

    [Fact]
    public void EnclosingTypeAndGenericTypeGiveTheTag()
    {
        Logger.ForEnclosingType().Info($"from the test class");
        Logger.For<Dictionary<string, int>>().Info($"from a generic type");

        var lines = FlushedLines();
        Assert.Contains(lines, l => l.EndsWith(" I LoggerTests: from the test class"));
        Assert.Contains(lines, l => l.EndsWith(" I Dictionary<String, Int32>: from a generic type"));
    }

    [Fact]
    public void ValuesAreFormattedByExceptionPrivacyAndLoggerHandlers()
    {
        var log = Logger.ForTag("Formats").WithFormatHandler(new PointHandler());
        Exception exception;
        try
        {
            throw new InvalidOperationException("broken");
        }
        catch (Exception e)
        {
            exception = e;
        }

        log.Info($"short: {exception}");
        log.Info($"full: {exception:full}");
        log.Info($"user {"alice":PII} sid {"S-1-5-21":PIIR} at {(1, 2)}");

        var text = string.Join("\n", FlushedLines());
        Assert.Contains("short: System.InvalidOperationException: broken\n", text);
        Assert.Contains("full: System.InvalidOperationException: broken\n   at ", text);
        Assert.Contains("user alice sid <redacted> at point[1; 2]", text);
    }

    [Fact]
    public void LinesBelowTheMinimumLevelAreDropped()
    {
        var log = Logger.ForTag("Levels");
        Logger.MinimumOutputLevel = Severity.Info;
        try
        {
            log.Debug($"hidden debug line");
            log.Info($"shown info line");
        }
        finally
        {
            Logger.MinimumOutputLevel = Severity.Debug;
        }

        log.Debug($"debug line after reset");

        var lines = FlushedLines();
        Assert.DoesNotContain(lines, l => l.Contains("hidden debug line"));
        Assert.Contains(lines, l => l.EndsWith(" I Levels: shown info line"));
        Assert.Contains(lines, l => l.EndsWith(" D Levels: debug line after reset"));
    }

    private sealed class PointHandler : LogFormatHandler<ValueTuple<int, int>>
    {
        protected override bool Format(ValueTuple<int, int> value, string format, LogFormatHandlerOutput output)
        {
            output.Log($"point[{value.Item1};", $"{value.Item2}]");
            return true;
        }
    }
}
