using Google.Hpe.Scoping;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.PcGameLibraryCommandHandler;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Xunit;

namespace Google.Hpe.Service.Tests.PcGameLibraryCommandHandler;

public class AppUninstallerCommandHandlerTests
{
    private sealed class PcGameLibraryModule : IPcGameLibraryModule
    {
        public List<string> Uninstalled { get; } = new();

        public Scoped<IPcGameLibraryModuleController> Controller =>
            Scoped<IPcGameLibraryModuleController>.Invalidated;

        public Task<bool> UninstallGameAsync(string packageName)
        {
            Uninstalled.Add(packageName);
            return Task.FromResult(true);
        }
    }

    private sealed class Given<T> : IResolvable<T>
    {
        private readonly T _value;
        public Given(T value) => _value = value;
        public T Resolve() => _value;
    }

    [Fact]
    public void UninstallUrlUninstallsTheGameAndOpensItsDetailsPage()
    {
        var module = new PcGameLibraryModule();
        var client = CallRecorder.Of<IClientModule>();
        var stageManager = CallRecorder.Of<IStageManager>();
        var handler = new AppUninstallerCommandHandler(
            new Given<IPcGameLibraryModule>(module), new Given<IClientModule>(client));

        var handled = handler.HandleCommand(
            new LaunchArgs(new[] { "googleplaygames://uninstall/?id=%20com.game%20x%20" }),
            HandledLaunchArgsParts.None, stageManager);

        Assert.Equal(HandledLaunchArgsParts.ProtocolUrl, handled);
        Assert.Equal(new[] { "com.game x" }, module.Uninstalled);
        Assert.Contains(CallRecorder.Of(stageManager).Calls, c => c.Method == nameof(IStageManager.EnsureVisible));
        var open = Assert.Single(CallRecorder.Of(client).Calls);
        Assert.Equal(nameof(IClientModule.OpenDeepLinkAsync), open.Method);
        Assert.Equal("googleplaygames://deeplink/details?id=com.game%20x", open.Args[0]);
    }

    [Theory]
    [InlineData("googleplaygames://deeplink/details?id=com.game")]
    [InlineData("googleplaygames://uninstall/?id=%20")]
    [InlineData("googleplaygames://uninstall/")]
    [InlineData("/bg")]
    public void OtherOrMalformedArgumentsAreLeftToOtherHandlers(string arg)
    {
        var module = new PcGameLibraryModule();
        var client = CallRecorder.Of<IClientModule>();
        var stageManager = CallRecorder.Of<IStageManager>();
        var handler = new AppUninstallerCommandHandler(
            new Given<IPcGameLibraryModule>(module), new Given<IClientModule>(client));

        Assert.Equal(HandledLaunchArgsParts.None,
            handler.HandleCommand(new LaunchArgs(new[] { arg }), HandledLaunchArgsParts.None, stageManager));
        Assert.Empty(module.Uninstalled);
        Assert.Empty(CallRecorder.Of(client).Calls);
        Assert.Empty(CallRecorder.Of(stageManager).Calls);
    }
}
