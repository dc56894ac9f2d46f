/*
 * Forwards show and hide window requests to the Kiwi VM through the comm unit's Controller, using
 * the ShowWindow and HideWindow IPC methods with EmptyResponse replies, and returns the bool
 * result of the request; Controller is read again on every call.
 */
using System.Threading.Tasks;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Utils;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.Ipc;

namespace Google.Hpe.Service.KiwiEmulator.Window
{
    public class EmulatorWindowController : IEmulatorWindowController
    {
        private readonly IKiwiVmCommUnit _kiwiVmCommUnit;
        public EmulatorWindowController(IKiwiVmCommUnit kiwiVmCommUnit)
        {
            _kiwiVmCommUnit = Require.NotNull(kiwiVmCommUnit);
        }

        public Task<bool> ShowAsync(ShowWindowRequest request)
        {
            return _kiwiVmCommUnit.Controller.RequestAsync<ShowWindowRequest, EmptyResponse>(
                IpcMethods.ShowWindow, request);
        }

        public Task<bool> HideAsync(HideWindowRequest request)
        {
            return _kiwiVmCommUnit.Controller.RequestAsync<HideWindowRequest, EmptyResponse>(
                IpcMethods.HideWindow, request);
        }
    }
}
