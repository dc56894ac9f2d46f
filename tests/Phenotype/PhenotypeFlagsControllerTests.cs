using Google.Hpe.Service.Phenotype;
using Google.Play.Games.Service.Phenotype;
using Xunit;

namespace Google.Hpe.Service.Tests.Phenotype;

public sealed class PhenotypeFlagsControllerTests : IDisposable
{
    private readonly string _overridesPath = Path.GetTempFileName();

    public void Dispose() => File.Delete(_overridesPath);

    private PhenotypeFlagsController CreateController(string overridesJson)
    {
        File.WriteAllText(_overridesPath, overridesJson);
        return new PhenotypeFlagsController(
            new PhenotypeFlagsOverrides(new PhenotypeFlagsOverridesReader(), null, _overridesPath));
    }

    [Fact]
    public void FlagsAreDefaultsUntilAFetchAndTheOverridesWinAfterIt()
    {
        var controller = CreateController("""{"kiwiEmulatorFeature": {"forceUseGuestAngle": true}}""");
        var refreshes = 0;
        controller.OnFlagsRefreshed += (_, _) => refreshes++;

        Assert.False(controller.Flags.KiwiEmulatorFeature.ForceUseGuestAngle);
        Assert.NotNull(controller.Flags.SidebarFeature);

        Assert.True(controller.FetchAndRefresh());
        Assert.True(controller.Flags.KiwiEmulatorFeature.ForceUseGuestAngle);
        Assert.NotNull(controller.Flags.SidebarFeature);
        Assert.Equal(1, refreshes);

        // A refresh that brings the same flags changes nothing and tells no one.
        controller.Refresh();
        Assert.Equal(1, refreshes);
    }

    [Fact]
    public void AFailedFetchKeepsTheFlagsInForce()
    {
        var controller = CreateController("""{"sidebarFeature": {"enableSidebarCollapsibility": true}}""");
        controller.Refresh();

        File.WriteAllText(_overridesPath, "{ not json");
        Assert.False(controller.FetchAndRefresh());
        Assert.False(controller.GetFlagsCheckoutDetails().IsNewSnapshotWithDifferencesAvailable());
        Assert.True(controller.Flags.SidebarFeature.EnableSidebarCollapsibility);

        File.Delete(_overridesPath);
        Assert.False(controller.FetchAndRefresh());
        Assert.True(controller.Flags.SidebarFeature.EnableSidebarCollapsibility);
    }

    [Fact]
    public void NewFlagsWaitForARefreshAndCheckoutsKeepTheirSnapshotUntilCheckedIn()
    {
        var controller = CreateController("{}");
        controller.Refresh();
        var checkout = controller.CheckOutFlagsSnapshot(IPhenotypeModule.SnapshotUseSite.KiwiEmulatorLaunch);
        Assert.False(controller.GetFlagsCheckoutDetails().IsNewSnapshotWithDifferencesAvailable());

        File.WriteAllText(_overridesPath, """{"sidebarFeature": {"enableSidebarCollapsibility": true}}""");
        Assert.True(controller.GetFlagsCheckoutDetails().IsNewSnapshotWithDifferencesAvailable());
        Assert.False(controller.Flags.SidebarFeature.EnableSidebarCollapsibility);

        controller.Refresh();
        Assert.True(controller.Flags.SidebarFeature.EnableSidebarCollapsibility);
        Assert.False(checkout.Snapshot.Features.SidebarFeature.EnableSidebarCollapsibility);
        Assert.True(controller.GetFlagsCheckoutDetails().IsNewSnapshotWithDifferencesAvailable());

        checkout.CheckIn();
        checkout.CheckIn();
        Assert.False(controller.GetFlagsCheckoutDetails().IsNewSnapshotWithDifferencesAvailable());
    }
}
