using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Shared.V1;
using Google.Play.Games.CrashReport;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.CrashUploader.Api;
using Xunit;

namespace Google.Hpe.Service.Tests.CrashUploader;

public class HardwareAnnotationsTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task EachCompatibilityResult_RewritesTheHardwareAnnotations()
    {
        var reporter = new AnnotationsReporter();
        var state = new MutableObservable<SystemCompatibilityResult>(new SystemCompatibilityResult(IncompatibilityReason.None)
        {
            Assessment = new HardwareAssessment
            {
                SystemSpec = new SystemSpec
                {
                    SystemMemoryMb = 6144, SlowestDriveType = Google.Play.Games.HardwareAssessor.DriveType.Hdd, NumPhysicalCores = 4, NumLogicalCores = 8,
                },
                MachineTier = new MachineTierAssessment { MachineTier = Tier.NotRecommended },
            },
        });
        using var cancellation = new CancellationTokenSource();
        var following = reporter.RegisterHardwareAnnotationsChangeAsync(state, cancellation.Token);

        await WaitUntilAsync(() => reporter.Values.GetValueOrDefault("memory") == "[6GB, 8GB)");
        Assert.Equal("Hdd", reporter.Values["storage_type"]);
        Assert.Equal("4", reporter.Values["physical_cpu_cores"]);
        Assert.Equal("8", reporter.Values["logical_cpu_cores"]);
        Assert.Equal("NotRecommended", reporter.Values["machine_tier"]);

        // A result without an assessment overwrites the earlier values with unknowns.
        state.Commit(SystemCompatibilityResult.Success);
        await WaitUntilAsync(() => reporter.Values["memory"] == "Unknown");
        Assert.Equal("Unknown", reporter.Values["storage_type"]);
        Assert.Equal("Unknown", reporter.Values["physical_cpu_cores"]);

        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => following.WaitAsync(_timeout));
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + _timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(10);
        }
    }

    private sealed class AnnotationsReporter : IBssCrashReporter
    {
        public System.Collections.Concurrent.ConcurrentDictionary<string, string> Values { get; } = new();
        public IReadOnlyDictionary<string, string> Annotations => Values;
        public IReadOnlyDictionary<string, string> GlobalAnnotations { get; } = new Dictionary<string, string>();
        public string CrashHandlerPipeName => "";
        public void LaunchCrashpadHandler() { }
        public void CheckAndRelaunchCrashpadHandler() { }
        public void UpdateAnnotation(string key, string value) => Values[key] = value;
        public void RemoveAnnotation(string key) => Values.TryRemove(key, out _);
        public void RecordCrash(Exception e) { }
        public void RecordSimulatedCrash(string comments, Exception e) { }
        public CrashpadInitialization CreateCrashpadInitializationMessage() => new();
        public DatabaseStats? DumpStatus() => null;
    }
}
