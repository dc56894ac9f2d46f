using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// The emulator module: the controller of the emulator for as long as it may run, its observable
/// state, and the events the emulator's guest raises, passed on in the module's own args types.
/// </summary>
public interface IEmulatorModule
{
    /// <summary>
    /// Whether the emulator's memory is managed dynamically; false while the emulator module
    /// can't be reached.
    /// </summary>
    bool DynamicMemoryManagementEnabled { get; }

    /// <summary>
    /// The emulator controller, active until the module is shut down permanently.
    /// </summary>
    Scoped<IEmulatorController> Controller { get; }

    /// <summary>
    /// The state of the emulator process and of its guest connections.
    /// </summary>
    IStateObservable<EmulatorState> ObservableEmulatorState { get; }

    /// <summary>
    /// Stops the emulator and closes <see cref="Controller"/> for good. Only a force update or
    /// the app's shutdown are accepted as the reason.
    /// </summary>
    Task ShutDownPermanentlyAsync(IScopeInvalidationReason reason);

    event EventHandler<SystemEventArgs<SecurityTrigger>>? SecurityTriggerReceived;

    /// <summary>Security signals from the emulator itself.</summary>
    event EventHandler<SystemEventArgs<SecuritySignal>>? EmulatorSecuritySignalReceived;

    /// <summary>Security signals from Android.</summary>
    event EventHandler<SystemEventArgs<SecuritySignal>>? AndroidSecuritySignalReceived;

    event EventHandler<SystemEventArgs<FilePickerRequest>>? FilePickerRequestReceived;
    event EventHandler<AndroidUserEventArgs<CreateAndroidUserResult>>? CreateAndroidUserResultReceived;
    event EventHandler<AndroidUserEventArgs<RemoveAndroidUserResult>>? RemoveAndroidUserResultReceived;
    event EventHandler<AndroidUserEventArgs<ClearAndroidUserResult>>? ClearAndroidUserResultReceived;
    event EventHandler<AndroidUserEventArgs<PlayProtectScanResult>>? PlayProtectScanResultReceived;
    event EventHandler<AndroidUserEventArgs<ResetPurchaseAuthSettingsResult>>? ResetPurchaseAuthSettingsResultReceived;

    /// <summary>
    /// A subscriber that takes care of the navigation sets <see cref="PlayStoreDetailsNavigationArgs.Handled"/>.
    /// </summary>
    event EventHandler<PlayStoreDetailsNavigationArgs>? PlayStoreDetailsNavigationRequested;

    event EventHandler<AndroidUserEventArgs<AndroidNotificationRequest>>? AndroidNotificationRequested;
    event EventHandler<SystemEventArgs<LaunchPurchaseRequest>>? LaunchPurchaseRequested;
    event EventHandler<SetAndroidResolutionArgs>? AndroidResolutionChangeRequested;
    event EventHandler<ChangeVolumeSettingArgs>? VolumeSettingChangeRequested;

    /// <summary>
    /// The user asked to exit the app, from the overlay or from the VM window.
    /// </summary>
    event EventHandler<AppExitRequestedArgs>? AppExitRequested;
}
