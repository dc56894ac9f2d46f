using Xunit;

namespace Google.Hpe.Service.Nexus.Tests;

public sealed class NexusDriverManagerTests
{
    [Fact]
    public void PackageMarkedInvalidIsNotReadyUntilReplaced()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var cab = Path.Combine(dir.FullName, "odm.cab");
            var manager = new NexusDriverManager(cab);
            Assert.False(manager.GetDriverReady());

            File.WriteAllText(cab, "driver 1");
            File.SetLastWriteTimeUtc(cab, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Assert.True(manager.GetDriverReady());

            manager.MarkDriverInvalid();
            Assert.False(manager.GetDriverReady());

            File.WriteAllText(cab, "driver 2");
            File.SetLastWriteTimeUtc(cab, new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
            Assert.True(manager.GetDriverReady());
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
