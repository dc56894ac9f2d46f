using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Hpe.Service.PartnerTracking;

/// <summary>
/// Partner tracking module. Nothing in the program records partner events, so it has no pings to send; it
/// shows the build information window that the tray icon's menu asks for.
/// </summary>
public sealed class PartnerTrackingModule : Module<Runnable>, IPartnerTrackingModule
{
    private readonly IBattlestarEnvironment _battlestarEnvironment;

    public PartnerTrackingModule(IBattlestarEnvironment battlestarEnvironment)
    {
        _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
    }

    /// <inheritdoc/>
    public void ShowBuildInfo()
    {
        new BuildInfo(_battlestarEnvironment).Show(
            $"{_battlestarEnvironment.ApplicationNameWithSuffix}\n" +
            $"Version: {_battlestarEnvironment.Version}\n" +
            $"Build: {ReleaseInfo.BuildInfo.Fingerprint}");
    }
}
