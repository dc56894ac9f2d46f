using System.IO;
using Google.Play.Games.Logging;
using Xunit;

namespace Google.Hpe.Service.Tests.Logging;

public sealed class FileLogWriterTests
{
    [Fact]
    public void FlushWritesPendingLinesAndCloseStopsWriting()
    {
        var path = Path.Combine(Path.GetTempPath(), $"writer-test-{Guid.NewGuid():N}.log");
        try
        {
            var writer = new FileLogWriter(path);
            writer.WriteLine("first");
            writer.WriteLine("second");
            writer.Flush();
            Assert.Equal(new[] { "first", "second" }, ReadLines(path));

            writer.Close();
            writer.WriteLine("after close");
            writer.Flush();
            Assert.Equal(new[] { "first", "second" }, ReadLines(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AFailedWriteIsReportedAndTheNextWriteRetries()
    {
        var directory = Path.Combine(Path.GetTempPath(), $"writer-test-{Guid.NewGuid():N}");
        var path = Path.Combine(directory, "service.log");
        var writer = new FileLogWriter(path);
        var errors = new List<FileLogWriter.FileWriteErrorEventArgs>();
        writer.FileWriteError += (_, e) => errors.Add(e);
        try
        {
            writer.WriteLine("lost");
            Assert.Single(errors);
            Assert.Equal(path, errors[0].FilePath);
            Assert.IsAssignableFrom<IOException>(errors[0].Exception);

            Directory.CreateDirectory(directory);
            writer.WriteLine("kept");
            writer.Close();
            Assert.Single(errors);
            Assert.Equal(new[] { "kept" }, ReadLines(path));
        }
        finally
        {
            writer.Close();
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }

    private static string[] ReadLines(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd()
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }
}
