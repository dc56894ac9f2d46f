/*
 * Exposes an emulator surface's observable state, a scoped ready controller and teardown. Its
 * events carry requests to change Android resolution, volume, sidebar visibility or Kiwi mouse
 * use, or to exit the app.
 */
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using System;

namespace Google.Hpe.Service.AppSession.EmulatorSurface
{
    public interface IEmulatorSurfaceController
    {
        IStateObservable<EmulatorSurfaceState> ObservableEmulatorSurfaceState { get; }
        Google.Hpe.Scoping.Scoped<IEmulatorSurfaceReadyController> GetSurfaceReadyController();

        void Destroy();

        event EventHandler<SetAndroidResolutionArgs> AndroidResolutionChangeRequested;
        event EventHandler<ChangeVolumeSettingArgs> VolumeSettingChangeRequested;
        event EventHandler<AppExitRequestedArgs> AppExitRequested;
        event EventHandler<ToggleSidebarVisibilityRequestArgs> ToggleSidebarVisibilityRequested;
        event EventHandler<UseKiwiMouseArgs> GuestUseKiwiMouseRequested;
    }
}
