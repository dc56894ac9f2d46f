using System.Reflection;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Xunit;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

[Collection(Google.Hpe.Service.Tests.Support.ProgramStages.Name)]
public class PcmCardManagerTests
{
    [Fact]
    public async Task HandsOutEachCardTheVmReportsOnceUntilItIsFreed()
    {
        var vmState = new MutableProtoObservable<KiwiVmCommState>(new KiwiVmCommState());
        var commUnit = DispatchProxy.Create<IKiwiVmCommUnit, KiwiVmCommUnitStandIn>();
        ((KiwiVmCommUnitStandIn)(object)commUnit).State = vmState;
        using var cts = new CancellationTokenSource();
        var manager = new PcmCardManager(commUnit, cts.Token);

        vmState.Commit(new KiwiVmCommState
        {
            KiwiVmAudioStates = new KiwiVmAudioStates
            {
                AudioSessionStates = { new AudioSessionState { CardIndex = 3 }, new AudioSessionState { CardIndex = 5 } },
            },
        });

        var first = await manager.TryGetAvailablePcmCardAsync();
        var second = await manager.TryGetAvailablePcmCardAsync();
        Assert.Equal(new int?[] { 3, 5 }, new[] { first, second }.OrderBy(c => c));
        Assert.Null(await manager.TryGetAvailablePcmCardAsync());
        // A later report of the same cards, before a scope is tied to either, hands neither out again.
        vmState.Commit(new KiwiVmCommState
        {
            KiwiVmAudioStates = new KiwiVmAudioStates
            {
                AudioSessionStates = { new AudioSessionState { CardIndex = 3, ProcessId = 1 }, new AudioSessionState { CardIndex = 5 } },
            },
        });
        Assert.Null(await manager.TryGetAvailablePcmCardAsync());

        manager.FreePcmCard(5);
        Assert.Equal(5, await manager.TryGetAvailablePcmCardAsync());
        cts.Cancel();
    }

    /// <summary>A VM connection that only reports the state it is given.</summary>
    public class KiwiVmCommUnitStandIn : DispatchProxy
    {
        public MutableProtoObservable<KiwiVmCommState> State { get; set; } = null!;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.Name == "get_ObservableKiwiVmCommState" ? State.AsStateObservable : null;
    }
}
