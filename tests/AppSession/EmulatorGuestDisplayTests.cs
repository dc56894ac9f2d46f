using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Emulator.API;
using Xunit;

namespace Google.Hpe.Service.Tests.AppSession;

/// <summary>
/// The guest display of a multi-window surface (the surface scope names WPF's dispatcher, so its manager is taken
/// as the surface takes it): added on the ready emulator, the VM stand-in's guest listing it, then removed.
/// </summary>
[Collection(EmulatorVmStandIn.Name)]
public class EmulatorGuestDisplayTests
{
    private static readonly TimeSpan _timeout = EmulatorVmStandIn.Timeout;

    [Fact]
    public async Task AHostDisplayGetsAGuestDisplayOfTheSettingsAsked_WhichGoesWithIt()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var emulator = provider.GetService<IEmulatorModule>();
        await emulator.Controller.WaitForActivationAsync().WaitAsync(_timeout);
        Assert.True(await emulator.Controller.GetValue().StartEmulatorAsync(show: false).WaitAsync(_timeout));
        await emulator.Controller.GetValue().GetEmulatorReadyScope().WaitForActivationAsync().WaitAsync(_timeout);
        var guest = provider.GetService<IKiwiEmulatorModule>().ObservableKiwiEmulatorState;
        var displays = provider.GetService<IEmulatorGuestDisplayManager>();
        var recorder = CallRecorder.Of<IRecorderLogger>();
        var settings = new AndroidDisplaySettings
        {
            DisplaySize = new DisplaySize { Width = 1920, Height = 1080 }, DisplayDensity = 240, FpsCap = 60,
        };

        var added = await displays.AddDisplayAsync(recorder,
            new AddGuestDisplayRequest { DisplaySettings = settings, MonitorHandle = 1 }, CancellationToken.None)
            .WaitAsync(_timeout);

        var display = Assert.NotNull(added);
        var guestId = display.GuestDisplayMetadata.AndroidDisplayId;
        Assert.NotEqual((0, 0L), (guestId, display.HostDisplay.Id));
        Assert.Equal((settings, 240), (display.GuestDisplayMetadata.AndroidDisplaySettings, display.HostDisplay.Density));
        Assert.Contains(guest.GetCurrentState().PcsState.AndroidDisplays.Displays, d => d.AndroidDisplayId == guestId);

        Assert.True(await displays.RemoveDisplayAsync(recorder, display.HostDisplay.Id, guestId).WaitAsync(_timeout));
        Assert.Empty(guest.GetCurrentState().PcsState.AndroidDisplays.Displays);
        // Once removed, the display is no longer the host's.
        await Assert.ThrowsAsync<EmulatorException>(() => displays.RemoveDisplayAsync(recorder, display.HostDisplay.Id, guestId));
    }
}
