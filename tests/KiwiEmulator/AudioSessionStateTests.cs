using Google.Hpe.Service.V1;
using Xunit;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

public class AudioSessionStateTests
{
    [Fact]
    public void OnlyAConnectedOrFailedSessionIsReadyToDisconnect()
    {
        Assert.True(new AudioSessionState { Initialized = new() }.IsReadyToDisconnect());
        Assert.True(new AudioSessionState { ConnectionError = new() }.IsReadyToDisconnect());
        Assert.False(new AudioSessionState { Uninitialized = new() }.IsReadyToDisconnect());
        Assert.False(new AudioSessionState().IsReadyToDisconnect());
    }
}
