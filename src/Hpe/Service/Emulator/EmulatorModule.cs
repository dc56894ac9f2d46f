/*
 * Relays an inner emulator module's events and lifecycle to the public emulator API. Each inner
 * event is re-raised as an event of this module, and most payloads are wrapped in SystemEventArgs
 * or AndroidUserEventArgs. The public constructor builds an EmulatorController through a factory
 * and gives it two callbacks that attach and detach this module's handlers on an inner module.
 * While the controller is active, that controller is exposed as a scope. ShutDownPermanentlyAsync
 * maps an invalidation reason to a stopping reason, starts the stop through that scope,
 * invalidates the scope, and then waits for the stop to finish.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using System;
using System.Threading;
using System.Threading.Tasks;
using AppShutdownReason = Google.Hpe.Service.AppShutdownReason;
using ForceUpdateRequestedReason = Google.Hpe.Service.ForceUpdateRequestedReason;
using PrepareFileForAndroidRequest = Google.Hpe.Service.V1.PrepareFileForAndroidRequest;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;
using UpdateWindowsClipboardRequest = Google.Hpe.Service.V1.UpdateWindowsClipboardRequest;

namespace Google.Hpe.Service.Emulator
{
    /// <summary>
    /// Implements IEmulatorModule on top of the module framework; every public event here is raised
    /// with this module, not the inner module, as sender.
    /// </summary>
    public sealed class EmulatorModule : Module<BssStages.Runnable>, IEmulatorModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Read only by DynamicMemoryManagementEnabled, which resolves it on demand instead of
        /// holding a resolved instance.
        /// </summary>
        private readonly IResolvable<KiwiEmulator.IKiwiEmulatorModule> _resolvableKiwiEmulatorModule;
        /// <summary>
        /// Backs ObservableEmulatorState and is the object the controller scope provides.
        /// </summary>
        private readonly EmulatorController _emulatorController;
        /// <summary>
        /// In the public constructor this scope provides the controller while it is active; in the
        /// internal constructor it is already invalidated, so Controller yields an invalid scope
        /// from the start.
        /// </summary>
        private readonly IAdopted<Scoped<IEmulatorController>> _emulatorControllerScope;

        public EmulatorModule(
            IResolvable<KiwiEmulator.IKiwiEmulatorModule> kiwiEmulatorModule,
            EmulatorController.Factory emulatorControllerFactory,
            IExitService? exitService = null)
        {
            this._resolvableKiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
            // Both callbacks capture this module, so the controller decides when handlers are
            // attached or detached on whichever inner module it passes in, while the handlers stay
            // methods of this instance.
            this._emulatorController = Require.NotNull(emulatorControllerFactory).Create(
                kiwiEmulatorModule => this.RegisterEventHandlers(kiwiEmulatorModule),
                kiwiEmulatorModule => this.UnregisterEventHandlers(kiwiEmulatorModule)
            );

            // The controller is adopted before the scope over it is built, so the scope below
            // refers to a controller this module already holds.
            this.Adopt(this._emulatorController);
            // The scope hands out the same controller instance only while that controller is
            // active.
            this._emulatorControllerScope = this
                .WhenActive(this._emulatorController)
                .JustProvide<IEmulatorController>(this._emulatorController);

            // When no exit service is given, no exit task is registered and permanent shutdown
            // happens only if a caller invokes ShutDownPermanentlyAsync.
            if (exitService != null)
            {
                // Uses AppShutdownReason, which GetStoppingReason maps to
                // StoppingReason.ProcessExit; any other reason type would make the exit task
                // throw.
                exitService.AddExitTask(() => this.ShutDownPermanentlyAsync(SingletonReason<AppShutdownReason>.Instance));
            }
        }

        /// <summary>
        /// Takes an inner module directly instead of a resolvable and factory, and keeps this
        /// module's handlers attached for as long as that module's controller is active.
        /// </summary>
        internal EmulatorModule(KiwiEmulator.IKiwiEmulatorModule kiwiEmulatorModule)
        {
            // Task.Delay with an infinite timeout can only end through cancellation of ct. The
            // callback therefore keeps handlers registered until ct is cancelled, and the finally
            // block detaches them even though the delay ends by throwing.
            this.WhenActive(kiwiEmulatorModule.Controller)
                .AsyncCall(async ct =>
                           {
                               // Registration happens inside the callback, so handlers are
                               // attached only once the inner controller is active, not at
                               // construction.
                               this.RegisterEventHandlers(kiwiEmulatorModule);
                               try
                               {
                                   await Task.Delay(Timeout.InfiniteTimeSpan, ct);
                               }
                               finally
                               {
                                   this.UnregisterEventHandlers(kiwiEmulatorModule);
                               }
                           });

            // No controller is provided in this mode, so the scope starts out invalidated.
            this._emulatorControllerScope = Scoped<IEmulatorController>.Invalidated;
        }

        public bool DynamicMemoryManagementEnabled
        {
            get
            {
                // Resolves the inner module at the EmulatorCompatible stage on each read, so the
                // answer can change as the module becomes available or unavailable.
                if (Modules.TryResolve<KiwiEmulator.IKiwiEmulatorModule, BssStages.EmulatorCompatible>(
                        this._resolvableKiwiEmulatorModule,
                        this._resolvableKiwiEmulatorModule,
                        out KiwiEmulator.IKiwiEmulatorModule? kiwiEmulatorModule))
                {
                    // The null-forgiving operator relies on TryResolve having returned true, which
                    // is when the out value is set.
                    return kiwiEmulatorModule!.DynamicMemoryManagementEnabled;
                }

                // When the inner module cannot be resolved, the feature is reported as disabled
                // rather than throwing.
                return false;
            }
        }

        /// <summary>
        /// Callers must check the scope's validity, since it is invalidated by
        /// ShutDownPermanentlyAsync and is invalid from the start under the internal constructor.
        /// </summary>
        public Scoped<IEmulatorController> Controller => this._emulatorControllerScope.Scope;

        public IStateObservable<EmulatorState> ObservableEmulatorState => this._emulatorController.ObservableEmulatorState;

        /// <summary>
        /// The order matters. The reason is validated first, so an unsupported reason throws before
        /// anything stops. The stop is started while the scope is still valid. The scope is
        /// invalidated so later callers cannot get the controller. Only then does the method wait
        /// for the stop. The bool result of the stop is not used.
        /// </summary>
        public async Task ShutDownPermanentlyAsync(IScopeInvalidationReason reason)
        {
            // For example, a ForceUpdateRequestedReason becomes
            // StoppingReason.ForceUpdateRequested, and an AppShutdownReason becomes
            // StoppingReason.ProcessExit.
            StoppingReason stoppingReason = GetStoppingReason(reason);
            // The outer await runs StopEmulatorAsync against the active controller and yields its
            // still-running Task<bool>, which is held back until after invalidation.
            Task<bool> stopTask = await this.WhenActive(this.Controller)
                      .BlockingReturn(c => c.StopEmulatorAsync(stoppingReason));

            // Invalidating here, after the stop has begun but before it completes, means the stop
            // call itself was made through a valid scope.
            this._emulatorControllerScope.Invalidate(reason);
            // Waits for the emulator stop that was started above, after the scope has already been
            // invalidated.
            await stopTask;
        }

        /// <summary>
        /// These events are raised only while handlers are attached to an inner module, through the
        /// controller callbacks or the internal constructor's active period.
        /// </summary>
        public event EventHandler<SystemEventArgs<string>>? BootErrorLogsReceived;
        public event EventHandler<SystemEventArgs<Google.Hpe.Service.V1.MiniBugReportResult>>? MiniBugReportResultReceived;
        public event EventHandler<SystemEventArgs<Google.Hpe.Service.V1.SecurityTrigger>>? SecurityTriggerReceived;
        public event EventHandler<SystemEventArgs<Google.Hpe.Service.V1.SecuritySignal>>? EmulatorSecuritySignalReceived;
        public event EventHandler<SystemEventArgs<Google.Hpe.Service.V1.UpdateWindowsClipboardRequest>>? UpdateWindowsClipboardRequested;
        public event EventHandler<SystemEventArgs<Google.Hpe.Service.V1.FilePickerRequest>>? FilePickerRequestReceived;
        public event EventHandler<SystemEventArgs<Google.Hpe.Service.V1.PrepareFileForAndroidRequest>>? PrepareFileForAndroidRequestReceived;
        public event EventHandler<SystemEventArgs<Google.Hpe.Shared.V1.FileTransferPacket>>? FileTransferPacketReceived;
        public event EventHandler<AndroidUserEventArgs<Google.Hpe.Service.V1.CreateAndroidUserResult>>? CreateAndroidUserResultReceived;
        public event EventHandler<AndroidUserEventArgs<Google.Hpe.Service.V1.RemoveAndroidUserResult>>? RemoveAndroidUserResultReceived;
        public event EventHandler<AndroidUserEventArgs<Google.Hpe.Service.V1.ClearAndroidUserResult>>? ClearAndroidUserResultReceived;
        public event EventHandler<SystemEventArgs<Google.Hpe.Service.V1.SecuritySignal>>? AndroidSecuritySignalReceived;
        public event EventHandler<AndroidUserEventArgs<Google.Hpe.Service.V1.PlayProtectScanResult>>? PlayProtectScanResultReceived;
        public event EventHandler<AndroidUserEventArgs<Google.Hpe.Service.V1.ResetPurchaseAuthSettingsResult>>? ResetPurchaseAuthSettingsResultReceived;
        public event EventHandler<Google.Play.Games.Service.Emulator.API.PlayStoreDetailsNavigationArgs>? PlayStoreDetailsNavigationRequested;
        public event EventHandler<AndroidUserEventArgs>? InAppPurchaseHintRequested;
        public event EventHandler<AndroidUserEventArgs<AndroidNotificationRequest>>? AndroidNotificationRequested;
        public event EventHandler<SystemEventArgs<GuestLogEventsRequest>>? GuestLogEventsRequested;
        public event EventHandler<SystemEventArgs<LaunchPurchaseRequest>>? LaunchPurchaseRequested;
        public event EventHandler<Google.Play.Games.Service.Emulator.API.SetAndroidResolutionArgs>? AndroidResolutionChangeRequested;
        public event EventHandler<ChangeVolumeSettingArgs>? VolumeSettingChangeRequested;
        public event EventHandler<AppExitRequestedArgs>? AppExitRequested;
        public event EventHandler<UseKiwiMouseArgs>? GuestUseKiwiMouseRequested;

        /// <summary>
        /// Must stay in step with UnregisterEventHandlers: any event added here needs a matching
        /// removal there, or the inner module keeps a reference to this instance. Two inner events,
        /// GameExitFromPcsRequested and GameExitFromVmRequested, both feed the single
        /// AppExitRequested event.
        /// </summary>
        private void RegisterEventHandlers(KiwiEmulator.IKiwiEmulatorModule kiwiEmulatorModule)
        {
            kiwiEmulatorModule.BootErrorLogsReceived += this.HandleBootErrorLogsReceived;
            kiwiEmulatorModule.MiniBugReportResultReceived += this.HandleMiniBugReportResultReceived;
            kiwiEmulatorModule.SecurityTriggerReceived += this.HandleSecurityTriggerReceived;
            kiwiEmulatorModule.SecuritySignalReceived += this.HandleSecuritySignalReceived;
            kiwiEmulatorModule.UpdateWindowsClipboardRequested += this.HandleUpdateWindowsClipboardRequested;
            kiwiEmulatorModule.FilePickerRequestArgsReceived += this.HandleFilePickerRequestReceived;
            kiwiEmulatorModule.PrepareFileForAndroidRequestArgsReceived += this.HandlePrepareFileForAndroidRequestReceived;
            kiwiEmulatorModule.FileTransferPacketReceived += this.HandleFileTransferPacketReceived;
            kiwiEmulatorModule.CreateAndroidUserResultReceived += this.HandleCreateAndroidUserResultReceived;
            kiwiEmulatorModule.RemoveAndroidUserResultReceived += this.HandleRemoveAndroidUserResultReceived;
            kiwiEmulatorModule.ClearAndroidUserResultReceived += this.HandleClearAndroidUserResultReceived;
            kiwiEmulatorModule.PlayProtectScanResultReceived += this.HandlePlayProtectScanResultReceived;
            kiwiEmulatorModule.ResetPurchaseAuthSettingsResultReceived += this.HandleResetPurchaseAuthSettingsResultReceived;
            kiwiEmulatorModule.PlayStoreDetailsNavigationRequested += this.HandlePlayStoreDetailsNavigationRequested;
            kiwiEmulatorModule.InAppPurchaseHintRequested += this.HandleInAppPurchaseHintRequested;
            kiwiEmulatorModule.AndroidNotificationRequested += this.HandleAndroidNotificationRequested;
            kiwiEmulatorModule.GuestLogEventsRequested += this.HandleGuestLogEventsRequested;
            kiwiEmulatorModule.LaunchPurchaseRequested += this.HandleLaunchPurchaseRequested;
            kiwiEmulatorModule.AndroidResolutionChangeRequested += this.HandleAndroidResolutionChangeRequested;
            kiwiEmulatorModule.VolumeSettingChangeRequested += this.HandleVolumeSettingChangeRequested;
            kiwiEmulatorModule.GameExitFromPcsRequested += this.HandleAppExitFromPcsRequested;
            kiwiEmulatorModule.GameExitFromVmRequested += this.HandleAppExitFromVmRequested;
            kiwiEmulatorModule.GuestUseKiwiMouseRequested += this.HandleGuestUseKiwiMouseRequested;
        }

        /// <summary>
        /// Method-group delegates compare equal by target and method, so each -= removes the
        /// delegate the matching += added.
        /// </summary>
        private void UnregisterEventHandlers(KiwiEmulator.IKiwiEmulatorModule kiwiEmulatorModule)
        {
            kiwiEmulatorModule.BootErrorLogsReceived -= this.HandleBootErrorLogsReceived;
            kiwiEmulatorModule.MiniBugReportResultReceived -= this.HandleMiniBugReportResultReceived;
            kiwiEmulatorModule.SecurityTriggerReceived -= this.HandleSecurityTriggerReceived;
            kiwiEmulatorModule.SecuritySignalReceived -= this.HandleSecuritySignalReceived;
            kiwiEmulatorModule.UpdateWindowsClipboardRequested -= this.HandleUpdateWindowsClipboardRequested;
            kiwiEmulatorModule.FilePickerRequestArgsReceived -= this.HandleFilePickerRequestReceived;
            kiwiEmulatorModule.PrepareFileForAndroidRequestArgsReceived -= this.HandlePrepareFileForAndroidRequestReceived;
            kiwiEmulatorModule.FileTransferPacketReceived -= this.HandleFileTransferPacketReceived;
            kiwiEmulatorModule.CreateAndroidUserResultReceived -= this.HandleCreateAndroidUserResultReceived;
            kiwiEmulatorModule.RemoveAndroidUserResultReceived -= this.HandleRemoveAndroidUserResultReceived;
            kiwiEmulatorModule.ClearAndroidUserResultReceived -= this.HandleClearAndroidUserResultReceived;
            kiwiEmulatorModule.PlayProtectScanResultReceived -= this.HandlePlayProtectScanResultReceived;
            kiwiEmulatorModule.ResetPurchaseAuthSettingsResultReceived -= this.HandleResetPurchaseAuthSettingsResultReceived;
            kiwiEmulatorModule.PlayStoreDetailsNavigationRequested -= this.HandlePlayStoreDetailsNavigationRequested;
            kiwiEmulatorModule.InAppPurchaseHintRequested -= this.HandleInAppPurchaseHintRequested;
            kiwiEmulatorModule.AndroidNotificationRequested -= this.HandleAndroidNotificationRequested;
            kiwiEmulatorModule.GuestLogEventsRequested -= this.HandleGuestLogEventsRequested;
            kiwiEmulatorModule.LaunchPurchaseRequested -= this.HandleLaunchPurchaseRequested;
            kiwiEmulatorModule.AndroidResolutionChangeRequested -= this.HandleAndroidResolutionChangeRequested;
            kiwiEmulatorModule.VolumeSettingChangeRequested -= this.HandleVolumeSettingChangeRequested;
            kiwiEmulatorModule.GameExitFromPcsRequested -= this.HandleAppExitFromPcsRequested;
            kiwiEmulatorModule.GameExitFromVmRequested -= this.HandleAppExitFromVmRequested;
            kiwiEmulatorModule.GuestUseKiwiMouseRequested -= this.HandleGuestUseKiwiMouseRequested;
        }

        /// <summary>
        /// The inner event carries a bare string, which is wrapped here as the Data of
        /// SystemEventArgs.
        /// </summary>
        private void HandleBootErrorLogsReceived(object? sender, string bootErrorLogs)
            => this.BootErrorLogsReceived?.Invoke(this, new SystemEventArgs<string> { Data = bootErrorLogs });

        private void HandleMiniBugReportResultReceived(object? sender, MiniBugReportResultArgs e)
            => this.MiniBugReportResultReceived?.Invoke(this, new SystemEventArgs<Google.Hpe.Service.V1.MiniBugReportResult> { Data = e.Result });

        private void HandleSecurityTriggerReceived(object? sender, SecurityTriggerArgs args)
            => this.SecurityTriggerReceived?.Invoke(this, new SystemEventArgs<Google.Hpe.Service.V1.SecurityTrigger> { Data = args.Request });

        /// <summary>
        /// Splits one inner event into two public events by the reporting component.
        /// </summary>
        private void HandleSecuritySignalReceived(object? sender, SecuritySignalArgs e)
        {
            // Components other than Emulator and Android match no case and are dropped without
            // raising any event.
            switch (e.Component)
            {
                case Component.Emulator:
                    this.EmulatorSecuritySignalReceived?.Invoke(this, new SystemEventArgs<Google.Hpe.Service.V1.SecuritySignal> { Data = e.Request });
                    break;

                case Component.Android:
                    this.AndroidSecuritySignalReceived?.Invoke(this, new SystemEventArgs<Google.Hpe.Service.V1.SecuritySignal> { Data = e.Request });
                    break;
            }
        }

        private void HandleUpdateWindowsClipboardRequested(object? sender, KiwiEmulator.Pcs.UpdateWindowsClipboardRequestArgs e)
            => this.UpdateWindowsClipboardRequested?.Invoke(this, new SystemEventArgs<Google.Hpe.Service.V1.UpdateWindowsClipboardRequest> { Data = e.Request });

        /// <summary>
        /// A result without a UserId is reported with AndroidUserId 0. For example, UserId {Id =
        /// 12} gives 12, while a null UserId gives 0. The same rule applies to the other
        /// user-result handlers below.
        /// </summary>
        private void HandleCreateAndroidUserResultReceived(object? sender, CreateAndroidUserResultArgs e)
            => this.CreateAndroidUserResultReceived?.Invoke(this, new AndroidUserEventArgs<Google.Hpe.Service.V1.CreateAndroidUserResult>
            {
                AndroidUserId = e.Result.UserId?.Id ?? 0,
                Data = e.Result
            });

        private void HandleRemoveAndroidUserResultReceived(object? sender, RemoveAndroidUserResultArgs e)
            => this.RemoveAndroidUserResultReceived?.Invoke(this, new AndroidUserEventArgs<Google.Hpe.Service.V1.RemoveAndroidUserResult>
            {
                AndroidUserId = e.Result.UserId?.Id ?? 0,
                Data = e.Result
            });

        private void HandleClearAndroidUserResultReceived(object? sender, ClearAndroidUserResultArgs e)
            => this.ClearAndroidUserResultReceived?.Invoke(this, new AndroidUserEventArgs<Google.Hpe.Service.V1.ClearAndroidUserResult>
            {
                AndroidUserId = e.Result.UserId?.Id ?? 0,
                Data = e.Result
            });

        private void HandlePlayProtectScanResultReceived(object? sender, PlayProtectScanResultArgs e)
            => this.PlayProtectScanResultReceived?.Invoke(this, new AndroidUserEventArgs<Google.Hpe.Service.V1.PlayProtectScanResult>
            {
                AndroidUserId = e.Result.UserId?.Id ?? 0,
                Data = e.Result
            });

        private void HandleResetPurchaseAuthSettingsResultReceived(object? sender, ResetPurchaseAuthSettingsResultArgs e)
            => this.ResetPurchaseAuthSettingsResultReceived?.Invoke(this, new AndroidUserEventArgs<Google.Hpe.Service.V1.ResetPurchaseAuthSettingsResult>
            {
                AndroidUserId = e.Result.UserId?.Id ?? 0,
                Data = e.Result
            });

        /// <summary>
        /// Unlike the other handlers, this one copies Handled in both directions. The inner value
        /// seeds the public args, and whatever subscribers leave there is written back. For
        /// example, if e.Handled starts false and a subscriber sets apiArgs.Handled to true, the
        /// inner module sees true after this returns.
        /// </summary>
        private void HandlePlayStoreDetailsNavigationRequested(object? sender, PlayStoreDetailsNavigationArgs e)
        {
            var apiArgs = new Google.Play.Games.Service.Emulator.API.PlayStoreDetailsNavigationArgs
            {
                AndroidUserId = e.AndroidUserId?.Id ?? 0,
                PackageName = e.PackageName,
                Handled = e.Handled
            };
            this.PlayStoreDetailsNavigationRequested?.Invoke(this, apiArgs);
            // Writing back after Invoke returns lets the inner module tell whether any public
            // subscriber took care of the navigation.
            e.Handled = apiArgs.Handled;
        }

        /// <summary>
        /// Only the user id is forwarded; the rest of the request is not passed on.
        /// </summary>
        private void HandleInAppPurchaseHintRequested(object? sender, InAppPurchaseHintRequestArgs e)
            => this.InAppPurchaseHintRequested?.Invoke(this, new AndroidUserEventArgs { AndroidUserId = e.Request.UserId?.Id ?? 0 });

        private void HandleAndroidNotificationRequested(object? sender, AndroidNotificationRequestArgs e)
            => this.AndroidNotificationRequested?.Invoke(this, new AndroidUserEventArgs<AndroidNotificationRequest>
            {
                AndroidUserId = e.Request.UserId?.Id ?? 0,
                Data = e.Request
            });

        private void HandleGuestLogEventsRequested(object? sender, GuestLogEventsRequestArgs e)
            => this.GuestLogEventsRequested?.Invoke(this, new SystemEventArgs<GuestLogEventsRequest> { Data = e.Request });

        /// <summary>
        /// The inner args object is passed through as is, so subscribers share the instance the
        /// inner module raised.
        /// </summary>
        private void HandleAndroidResolutionChangeRequested(object? sender, SetAndroidResolutionArgs e)
            => this.AndroidResolutionChangeRequested?.Invoke(this, e);

        /// <summary>
        /// Builds a fresh args object from three copied properties, so subscribers never get the
        /// inner module's instance.
        /// </summary>
        private void HandleVolumeSettingChangeRequested(object? sender, ChangeVolumeSettingArgs e)
            => this.VolumeSettingChangeRequested?.Invoke(this, new ChangeVolumeSettingArgs
            {
                PackageName = e.PackageName,
                VolumeSetting = e.VolumeSetting,
                PcmCardIndex = e.PcmCardIndex
            });

        /// <summary>
        /// An exit requested through the PCS path is reported as coming from the overlay and
        /// carries the guest display id.
        /// </summary>
        private void HandleAppExitFromPcsRequested(object? sender, UserExitGameRequestArgs e)
            => this.AppExitRequested?.Invoke(this, AppExitRequestedArgs.FromOverlay(e.Request.GuestDisplayId));

        /// <summary>
        /// An exit requested from the VM is reported as coming from a window and carries the host
        /// display id.
        /// </summary>
        private void HandleAppExitFromVmRequested(object? sender, UserExitGameFromVmRequestArgs e)
            => this.AppExitRequested?.Invoke(this, AppExitRequestedArgs.FromWindow(e.Request.HostDisplayId));

        /// <summary>
        /// Forwarded with the same args instance, as with resolution changes.
        /// </summary>
        private void HandleGuestUseKiwiMouseRequested(object? sender, UseKiwiMouseArgs e)
            => this.GuestUseKiwiMouseRequested?.Invoke(this, e);

        private void HandleFilePickerRequestReceived(object? sender, FilePickerRequestArgs e)
            => this.FilePickerRequestReceived?.Invoke(this, new SystemEventArgs<Google.Hpe.Service.V1.FilePickerRequest> { Data = e.Request });

        private void HandlePrepareFileForAndroidRequestReceived(object? sender, KiwiEmulator.Pcs.PrepareFileForAndroidRequestArgs e)
            => this.PrepareFileForAndroidRequestReceived?.Invoke(this, new SystemEventArgs<Google.Hpe.Service.V1.PrepareFileForAndroidRequest> { Data = e.Request });

        private void HandleFileTransferPacketReceived(object? sender, FileTransferPacketArgs e)
            => this.FileTransferPacketReceived?.Invoke(this, new SystemEventArgs<Google.Hpe.Shared.V1.FileTransferPacket> { Data = e.Packet });

        private void HandleLaunchPurchaseRequested(object? sender, LaunchPurchaseRequestArgs e)
            => this.LaunchPurchaseRequested?.Invoke(this, new SystemEventArgs<Google.Hpe.Service.V1.LaunchPurchaseRequest> { Data = e.Request });

        /// <summary>
        /// Only ForceUpdateRequestedReason and AppShutdownReason are accepted; any other reason
        /// throws InvalidOperationException, and ShutDownPermanentlyAsync calls this first so the
        /// throw happens before the stop starts.
        /// </summary>
        private static StoppingReason GetStoppingReason(IScopeInvalidationReason reason)
            => reason switch
            {
                ForceUpdateRequestedReason => StoppingReason.ForceUpdateRequested,
                AppShutdownReason => StoppingReason.ProcessExit,
                _ => throw new InvalidOperationException("The reason must be ForceUpdateRequestedReason or AppShutdownReason")
            };
    }
}
