using System.Linq;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.UserSettings;
using Google.Play.Games.DataStore;
using Google.Hpe.Shared.V1;
using Google.Protobuf;
using Xunit;

namespace Google.Hpe.Service.Tests.UserSettings;

[Collection(ProgramStages.Name)]
public class UserSettingsModuleTests
{
    private static ChangeUserSettingsRequest Request(params ChangeUserSettingsRequest.Types.UserSetting[] settings)
    {
        var request = new ChangeUserSettingsRequest();
        request.UserSettings.AddRange(settings);
        return request;
    }

    private static ChangeUserSettingsRequest.Types.UserSetting Game(GameSetting setting) => new() { GameSetting = setting };

    [Fact]
    public async Task AFreshMachineStartsFromTheDefaultSettings()
    {
        await using var provider = BssServiceProviderTests.Create();
        var module = provider.GetService<IUserSettingsModule>();

        await ProgramStages.ActivateAllAsync();
        // The controller is given once the stored settings are loaded.
        await new Host().WhenActive(module.Controller).AsyncReturn((_, _) => Task.FromResult(true))
            .WaitAsync(TimeSpan.FromSeconds(10));

        // Auto-update and shortcuts on, the desktop shortcut preference Create.
        Assert.True(module.ObservableSettingsState.TryGetCurrentState(out var settings));
        Assert.Equal(UserSettingsState.CreateDefault(), settings);
    }

    private sealed class Host : Module<Runnable>
    {
    }

    [Fact]
    public void AGameSettingIsAddedWholeThenMergedOnlyWithTheFieldsARequestCarries()
    {
        var module = UserSettingsModule.CreateForTesting();

        module.ProcessChangeUserSettingsRequest(Request(Game(new GameSetting
        {
            PackageName = "com.game",
            InputMap = ByteString.CopyFromUtf8("map"),
            WindowMode = GameSetting.Types.WindowMode.Fullscreen,
        })));
        module.ProcessChangeUserSettingsRequest(Request(Game(new GameSetting
        {
            PackageName = "com.game",
            SpeedBumpDisabled = true,
        })));

        var setting = module.GetGameSetting("com.game");
        Assert.Equal("map", setting.InputMap.ToStringUtf8());
        Assert.Equal(GameSetting.Types.WindowMode.Fullscreen, setting.WindowMode);
        Assert.True(setting.SpeedBumpDisabled);
        Assert.Single(module.GameSettings);
        Assert.Null(module.GetGameSetting("com.other"));
    }

    [Fact]
    public void ControlsResetClearsEveryStoredMapOnlyWhenMarkedDone()
    {
        var stored = new GameSetting
        {
            PackageName = "com.game",
            InputMap = ByteString.CopyFromUtf8("map"),
            ProvidedInputMap = ByteString.CopyFromUtf8("provided"),
            LastUserCustomInputMap = ByteString.CopyFromUtf8("custom"),
            RejectedInputMapIds = { "a" },
        };
        var state = UserSettingsState.CreateDefault();
        state.GameSettingInfo.GameSettings.Add(stored);
        var module = UserSettingsModule.CreateForTesting(state);

        module.ProcessChangeUserSettingsRequest(Request(Game(new GameSetting
            { PackageName = "com.game", ControlsLevelupResetDone = false })));
        Assert.True(module.GetGameSetting("com.game").HasInputMap);

        module.ProcessChangeUserSettingsRequest(Request(Game(new GameSetting
            { PackageName = "com.game", ControlsLevelupResetDone = true })));
        var setting = module.GetGameSetting("com.game");
        Assert.False(setting.HasInputMap);
        Assert.False(setting.HasProvidedInputMap);
        Assert.False(setting.HasLastUserCustomInputMap);
        Assert.Empty(setting.RejectedInputMapIds);
        Assert.True(setting.ControlsLevelupResetDone);
    }

    [Fact]
    public void RejectedMapIdsAreReplacedAndARemoveEntryDropsTheGameSetting()
    {
        var module = UserSettingsModule.CreateForTesting();
        module.ProcessChangeUserSettingsRequest(Request(Game(new GameSetting
            { PackageName = "com.game", RejectedInputMapIds = { "a", "b" } })));
        module.ProcessChangeUserSettingsRequest(Request(Game(new GameSetting
            { PackageName = "com.game", RejectedInputMapIds = { "c" } })));
        Assert.Equal(new[] { "c" }, module.GetGameSetting("com.game").RejectedInputMapIds.ToArray());

        module.ProcessChangeUserSettingsRequest(Request(Game(new GameSetting { PackageName = "com.game", Remove = true })));
        Assert.Null(module.GetGameSetting("com.game"));
    }

    [Fact]
    public void LaterEntriesOfOneRequestWinAndAnEntryWithoutPackageNameIsDropped()
    {
        var module = UserSettingsModule.CreateForTesting();
        module.ProcessChangeUserSettingsRequest(Request(
            new ChangeUserSettingsRequest.Types.UserSetting { GameAutoUpdateEnabled = false },
            Game(new GameSetting { SpeedBumpDisabled = true }),
            new ChangeUserSettingsRequest.Types.UserSetting { UsageDiagnosticsReportingEnabled = true },
            new ChangeUserSettingsRequest.Types.UserSetting { GameAutoUpdateEnabled = true }));

        Assert.True(module.GameAutoUpdateEnabled);
        Assert.True(module.UsageDiagnosticsReportingEnabled);
        Assert.Empty(module.GameSettings);
    }
}
