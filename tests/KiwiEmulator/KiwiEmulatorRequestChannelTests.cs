using System.Reflection;
using System.Runtime.CompilerServices;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.Ipc;
using Xunit;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

public class KiwiEmulatorRequestChannelTests
{
    /// <summary>
    /// A request goes out on the channel its answer comes back on: the display a guest display answer, and the
    /// foregrounding permission, on the Kiwi VM's; the Android user and the guest trace, whose results the guest
    /// service sends, on the guest's. Without an emulator nothing is sent.
    /// </summary>
    [Fact]
    public async Task RequestsGoOutOnTheChannelTheirAnswerComesBackOn()
    {
        var vm = new Channel();
        var guest = new Channel();
        var module = (KiwiEmulatorModule)RuntimeHelpers.GetUninitializedObject(typeof(KiwiEmulatorModule));
        Assert.False(await module.AddGuestDisplayAsync(new AddGuestDisplayRequest()));

        typeof(KiwiEmulatorModule).GetField("_kiwiEmulator", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(module, EmulatorStandIn.Of(vm, guest));
        Assert.True(await module.AddGuestDisplayAsync(new AddGuestDisplayRequest()));
        Assert.True(await module.CreateAndroidUserAsync(new CreateAndroidUserRequest()));
        Assert.True(await module.ForegroundingPermissionAsync(new ForegroundingPermissionRequest()));
        Assert.True(await module.SendGuestTraceRequestAsync(new GuestTraceRequest()));

        Assert.Equal(new[] { nameof(AddGuestDisplayRequest), nameof(ForegroundingPermissionRequest) }, vm.Sent);
        Assert.Equal(new[] { nameof(CreateAndroidUserRequest), nameof(GuestTraceRequest) }, guest.Sent);
    }

    internal sealed class Channel : IKiwiVmCommController, IPcsCommController
    {
        public List<string> Sent { get; } = new();

        public bool StartListening() => true;

        public Task<bool> RequestAsync<TRequest, TResponse>(IpcMethod<TRequest, TResponse> ipcMethod, TRequest request)
        {
            Sent.Add(typeof(TRequest).Name);
            return Task.FromResult(true);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>An emulator (and its two comm units) that answers only with the given channels.</summary>
    public class EmulatorStandIn : DispatchProxy
    {
        private Channel _vm = null!;
        private Channel _guest = null!;

        internal static IKiwiEmulator Of(Channel vm, Channel guest)
        {
            var emulator = Create<IKiwiEmulator, EmulatorStandIn>();
            ((EmulatorStandIn)(object)emulator)._vm = vm;
            ((EmulatorStandIn)(object)emulator)._guest = guest;
            return emulator;
        }

        private T Unit<T>() where T : class
        {
            var unit = Create<T, EmulatorStandIn>();
            ((EmulatorStandIn)(object)unit)._vm = _vm;
            ((EmulatorStandIn)(object)unit)._guest = _guest;
            return unit;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            "get_" + nameof(IKiwiEmulator.KiwiVmCommUnit) => Unit<IKiwiVmCommUnit>(),
            "get_" + nameof(IKiwiEmulator.PcsCommUnit) => Unit<IPcsCommUnit>(),
            "get_" + nameof(IKiwiVmCommUnit.Controller) => _vm,
            "get_" + nameof(IPcsCommUnit.PcsCommController) => _guest,
            _ => throw new NotSupportedException(targetMethod?.Name),
        };
    }
}
