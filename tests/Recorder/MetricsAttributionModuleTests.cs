using Google.Play.Games.Service.Recorder.API.MetricsAttribution;
using Xunit;
using Store = Google.Play.Games.DataStore.DataStore;

namespace Google.Hpe.Service.Tests.Recorder;

public sealed class MetricsAttributionModuleTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "attribution-tests-" + Guid.NewGuid());

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task OnlyTheFirstOnboardingOfTheDeviceIsFirstTimeAndLaterRunsSeeItOnboarded()
    {
        var store = new Store(_folder);
        var module = new MetricsAttributionModule(store);
        Assert.True(module.GetClientStateDetails().IsFirstTimeOnboarding);

        // Events that don't reach the milestone leave it pending.
        module.GenerateClientStateDetailsAndSetFirstTimeField(FirstTimeMetric.ClientInitialization, isFirstTime: false);
        module.GenerateClientStateDetailsAndSetFirstTimeField(FirstTimeMetric.InstallApplication, isFirstTime: true);
        Assert.True(module.GetClientStateDetails().IsFirstTimeOnboarding);

        Assert.True(module.GenerateClientStateDetailsAndSetFirstTimeField(
            FirstTimeMetric.ClientInitialization, isFirstTime: true).IsFirstTimeOnboarding);
        Assert.False(module.GenerateClientStateDetailsAndSetFirstTimeField(
            FirstTimeMetric.ClientInitialization, isFirstTime: true).IsFirstTimeOnboarding);
        await store.FlushAsync();

        var nextRun = new MetricsAttributionModule(new Store(_folder));
        Assert.False(nextRun.GetClientStateDetails().IsFirstTimeOnboarding);
    }
}
