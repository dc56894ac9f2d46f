using Google.Hpe.Service.KiwiEmulator.Audio;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Xunit;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

public class AudioEventListenerTests
{
    [Fact]
    public void SessionEventsReachTheManagerUntilTheListenerIsDisposed()
    {
        var seen = new List<string>();
        var listener = new AudioSessionEventListener(
            (level, muted) => seen.Add($"volume {level} {muted}"),
            () => seen.Add("disconnected"),
            () => seen.Add("channel"));

        listener.OnVolumeChanged(0.5f, true);
        listener.OnChannelVolumeChanged(2, IntPtr.Zero, 0);
        listener.OnSessionDisconnected(AudioSessionDisconnectReason.DisconnectReasonDeviceRemoval);
        listener.OnDisplayNameChanged("ignored");
        listener.Dispose();
        listener.OnVolumeChanged(1f, false);
        listener.OnSessionDisconnected(AudioSessionDisconnectReason.DisconnectReasonSessionDisconnected);

        Assert.Equal(new[] { "volume 0.5 True", "channel", "disconnected" }, seen);
    }

    [Fact]
    public void OnlyANewDefaultConsoleRenderDeviceCountsAsConnected()
    {
        int connected = 0;
        var listener = new AudioDeviceEventListener(() => connected++);

        listener.OnDefaultDeviceChanged(DataFlow.Capture, Role.Console, "mic");
        listener.OnDefaultDeviceChanged(DataFlow.Render, Role.Communications, "headset");
        listener.OnDefaultDeviceChanged(DataFlow.Render, Role.Console, "");
        listener.OnDeviceAdded("speakers");
        listener.OnDefaultDeviceChanged(DataFlow.Render, Role.Console, "speakers");
        listener.Dispose();
        listener.OnDefaultDeviceChanged(DataFlow.Render, Role.Console, "speakers");

        Assert.Equal(1, connected);
    }
}
