/*
 * Starts, stops and reacts to lifecycle stages for an emulator, once a Kiwi emulator module has
 * been resolved. Activation first fetches the phenotype flags controller. OnActiveAsync then
 * resolves the module on a background task, builds the state mutator, the lifecycle stage handler
 * and the process controller, registers the caller's event handlers and completes
 * _initializedSource. Public operations either wait on that source or check it before touching
 * these objects. A lifecycle stage that arrives earlier is stored in _lastLifecycleStage and
 * replayed after initialization. Invalidation cancels the source and unregisters the handlers,
 * while _emulatorState is the state shared with the logger, mutator and process controller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Games.DIUtils;
using static Google.Play.Games.Service.Emulator.API.IEmulatorController;
using IStageManager = Google.Hpe.Service.Launch.IStageManager;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.UserData;
using Google.Hpe.Utils;
using Google.Hpe.Service.V1;
using WindowModeState = Google.Hpe.Service.V1.WindowState.Types.Mode;
using Google.Hpe.Service.Accounts;

namespace Google.Hpe.Service.Emulator
{
    /// <inheritdoc cref="IEmulatorController"/>
    public class EmulatorController :
        Scope,
        IEmulatorController
    {
        private readonly IStageManager _stageManager;
        private readonly IResolvable<IKiwiEmulatorModule> _resolvableKiwiEmulatorModule;
        /// <summary>
        /// Completes with true once the module is resolved and its collaborators are built, faults
        /// if resolution throws, and is canceled on invalidation. RunContinuationsAsynchronously
        /// keeps awaiting code from running inline on the thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _initializedSource =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Starts as not running, with guest and host both not connected; the same observable is
        /// handed to the state logger, the state mutator and the process controller.
        /// </summary>
        private readonly MutableProtoObservable<EmulatorState> _emulatorState =
            new MutableProtoObservable<EmulatorState>(
                new EmulatorState
                {
                    NotRunning = new NotRunning(),
                    Guest = KiwiEmulatorState.Types.ConnectionStatus.NotConnected,
                    Host = KiwiEmulatorState.Types.ConnectionStatus.NotConnected,
                });

        private readonly EmulatorLifecycleStageHandler.Factory _emulatorLifecycleStageHandlerFactory;
        private readonly EmulatorProcessController.Factory _emulatorProcessControllerFactory;
        /// <summary>
        /// Read once at construction and used only when StartEmulatorAsync(show: true) finds the
        /// window not visible.
        /// </summary>
        private readonly Service.V1.WindowState.Types.Mode _defaultWindowMode;
        private readonly IUserDataModule _userDataModule;
        private readonly IPhenotypeModule _phenotypeModule;
        /// <summary>
        /// Supplied by the factory caller: the register callback runs once the module is resolved,
        /// and the unregister callback runs on invalidation only if a module was stored.
        /// </summary>
        private readonly Action<IKiwiEmulatorModule> _registerKiwiEmulatorModuleEventHandlers;
        private readonly Action<IKiwiEmulatorModule> _unregisterKiwiEmulatorModuleEventHandlers;
        /// <summary>
        /// Set in OnActivatingAsync and read only by SetLifecycleStageAsync after initialization
        /// has succeeded.
        /// </summary>
        private IPhenotypeFlagsController _phenotypeFlagsController;
        /// <summary>
        /// These three stay null until background initialization assigns them, which is why several
        /// public methods use null-conditional calls on _kiwiEmulatorModule.
        /// </summary>
        private EmulatorLifecycleStageHandler _emulatorLifecycleStageHandler;
        private EmulatorProcessController _emulatorProcessController;
        private IKiwiEmulatorModule _kiwiEmulatorModule;
        /// <summary>
        /// Volatile because SetLifecycleStageAsync writes it from callers' threads while the
        /// background initialization task reads it; initialization replays it unless it equals
        /// Undefined.
        /// </summary>
        private volatile RuntimeModuleState.Types.LifecycleStage _lastLifecycleStage;

        private static readonly Logger _log = Logger.ForEnclosingType();

        [AutoFactory]
        private EmulatorController(
            [Injected] IStageManager stageManager,
            [Injected] IResolvable<IKiwiEmulatorModule> kiwiEmulatorModule,
            [Injected] EmulatorStateLogger.Factory emulatorStateLoggerFactory,
            [Injected] EmulatorLifecycleStageHandler.Factory emulatorLifecycleStageHandlerFactory,
            [Injected] EmulatorProcessController.Factory emulatorProcessControllerFactory,
            [Injected] IBssConfigurationProvider bssConfigurationProvider,
            [Injected] IUserDataModule userDataModule,
            [Injected] IPhenotypeModule phenotypeModule,
            Action<IKiwiEmulatorModule> registerKiwiEmulatorModuleEventHandlers,
            Action<IKiwiEmulatorModule> unregisterKiwiEmulatorModuleEventHandlers)
        {
            _stageManager = Require.NotNull(stageManager);
            _resolvableKiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
            _emulatorLifecycleStageHandlerFactory =
                Require.NotNull(
                    emulatorLifecycleStageHandlerFactory);
            _emulatorProcessControllerFactory =
                Require.NotNull(
                    emulatorProcessControllerFactory);
            _userDataModule = Require.NotNull(userDataModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            // The state logger watches _emulatorState from construction and is stopped through
            // InvalidationToken.
            Require.NotNull(emulatorStateLoggerFactory)
                .Create(_emulatorState)
                .StartWork(InvalidationToken);
            _defaultWindowMode = bssConfigurationProvider.DefaultWindowMode;
            _registerKiwiEmulatorModuleEventHandlers =
                Require.NotNull(registerKiwiEmulatorModuleEventHandlers);
            _unregisterKiwiEmulatorModuleEventHandlers =
                Require.NotNull(unregisterKiwiEmulatorModuleEventHandlers);
        }

        internal IStateObservable<EmulatorState> ObservableEmulatorState =>
            _emulatorState.AsStateObservable;

        protected override async Task OnActivatingAsync()
        {
            IPhenotypeFlagsController phenotypeFlagsController =
                await AddGuardiansAsync(_phenotypeModule.FlagsController);
            _phenotypeFlagsController = phenotypeFlagsController;
        }

        protected override Task OnActiveAsync()
        {
            // Start this as a new task such that we can return immediately
            // from this method. Once the module is resolved, the
            // retrieved event handlers will be invoked on the thread
            // that invoked ResolveAsync, which can result in
            // re-entrant calls if the SA thread is running this method.
            return Task.Run(ResolveKiwiEmulatorModuleAndContinueInitializingAsync,
                InvalidationToken);
        }

        /// <summary>
        /// Runs on a thread-pool task started by OnActiveAsync, so event handlers invoked during
        /// resolution do not re-enter the caller's thread.
        /// </summary>
        private async Task ResolveKiwiEmulatorModuleAndContinueInitializingAsync()
        {
            try
            {
                IKiwiEmulatorModule kiwiEmulatorModule =
                    await ResolveAsync(
                        _resolvableKiwiEmulatorModule);

                var emulatorStateMutator =
                    new EmulatorStateMutator(
                        kiwiEmulatorModule,
                        _emulatorState,
                        InvalidationToken);

                // The stage handler receives start and stop callbacks; its start callback never
                // shows the window.
                _emulatorLifecycleStageHandler =
                    Host(
                        _emulatorLifecycleStageHandlerFactory.Create(
                            kiwiEmulatorModule,
                            () => StartEmulatorAsync(show: false),
                            StopEmulatorAsync));

                _emulatorProcessController =
                    _emulatorProcessControllerFactory.Create(
                        kiwiEmulatorModule,
                        _emulatorState,
                        emulatorStateMutator);

                Adopt(_emulatorProcessController);

                // Stored before the source completes, so any caller released by the completion
                // sees a non-null module.
                _kiwiEmulatorModule = kiwiEmulatorModule;

                // Signal any code that requires an initialized instance
                _registerKiwiEmulatorModuleEventHandlers(kiwiEmulatorModule);
                // Completing the source releases StartEmulatorAsync and
                // WaitUntilEmulatorReadyScopeAvailableAsync, and stops StopEmulatorAsync and
                // SetLifecycleStageAsync from returning early.
                _initializedSource.TrySetResult(true);

                // A stage set before initialization was only recorded; for example, ShuttingDown
                // arriving during resolution is handled here. The replayed task is not awaited, so
                // its failures do not reach the catch below.
                RuntimeModuleState.Types.LifecycleStage lastLifecycleStage = _lastLifecycleStage;
                if (lastLifecycleStage != RuntimeModuleState.Types.LifecycleStage.Undefined)
                {
                    _log.Info($"Re-processing LifecycleStage change to {lastLifecycleStage}");
                    SetLifecycleStageAsync(lastLifecycleStage);
                }
            }
            catch (Exception exception)
            {
                // Faulting the source makes waiters rethrow the resolution error; TrySet is used
                // because invalidation may already have canceled it.
                _initializedSource.TrySetException(exception);
            }
        }

        protected override void OnInvalidated()
        {
            // Cancels pending waiters; TrySetCanceled does nothing if initialization already
            // completed or failed.
            _initializedSource.TrySetCanceled(InvalidationToken);

            // Read into a local; it is null when initialization never stored a module, so
            // unregistering only runs after a module was resolved.
            IKiwiEmulatorModule kiwiEmulatorModule = _kiwiEmulatorModule;
            if (kiwiEmulatorModule != null)
            {
                _unregisterKiwiEmulatorModuleEventHandlers(kiwiEmulatorModule);
            }
        }

        /// <summary>
        /// Returns false when shutting down, when the stage manager reports incompatibility, or
        /// when initialization takes longer than 10 seconds. A faulted or canceled initialization
        /// rethrows from WaitAsync instead of returning false.
        /// </summary>
        public async Task<bool> StartEmulatorAsync(
            bool show)
        {
            if (_lastLifecycleStage == RuntimeModuleState.Types.LifecycleStage.ShuttingDown ||
                !_stageManager.IsEmulatorCompatible())
            {
                return false;
            }

            try
            {
                await _initializedSource.Task.WaitAsync(TimeSpan.FromSeconds(10), InvalidationToken);
            }
            catch (TimeoutException)
            {
                return false;
            }

            bool success = await _emulatorProcessController.StartEmulatorAsync();
            if (success && show)
            {
                // The != true test treats a missing WindowState as not visible.
                if (ObservableEmulatorState.GetCurrentState().WindowState?.IsVisible() != true)
                {
                    _log.Info($"emulator is not visible. " +
                                $"Showing {_defaultWindowMode} window now.");
                    // The show request is not awaited, so the returned success reflects only the
                    // start, not the window.
                    _kiwiEmulatorModule.RequestController.ShowWindowAsync(new ShowWindowRequest
                    {
                        VmWindowMode = _defaultWindowMode
                    });
                }
            }

            return success;
        }

        public Task<bool> StopEmulatorAsync(
            Stopping.Types.StoppingReason stoppingReason)
        {
            // Returns false while initialization is pending, faulted or canceled, without
            // attempting a stop.
            if (!_initializedSource.Task.IsSucceeded())
            {
                return Task.FromResult(false);
            }

            return _emulatorProcessController.StopEmulatorAsync(stoppingReason);
        }

        public Task SetLifecycleStageAsync(
            RuntimeModuleState.Types.LifecycleStage lifecycleStage)
        {
            // Recorded before the initialization check so the background task can replay it later.
            _lastLifecycleStage = lifecycleStage;

            if (!_initializedSource.Task.IsSucceeded())
            {
                return Task.CompletedTask;
            }

            // True only when the data wipe dialog flag is on and a wipe was requested; the handler
            // receives the negation, so flag on plus wipe requested passes false.
            bool shouldStartEmulator =
                _phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableDataWipeDialog &&
                _userDataModule.ObservableUserDataModuleState.GetCurrentState().DataWipeRequested;

            return _emulatorLifecycleStageHandler.HandleLifecycleStageAsync(
                lifecycleStage,
                ObservableEmulatorState.GetCurrentState(),
                !shouldStartEmulator);
        }

        public Task CleanUpUserDataAsync(IAccessTokenProvider accessTokenProvider)
        {
            // Before initialization there is no module, so this completes without cleaning
            // anything.
            return _kiwiEmulatorModule?.CleanUpUserDataAsync(accessTokenProvider) ?? Task.CompletedTask;
        }

        public Scoped<IEmulatorReadyController> GetEmulatorReadyScope()
        {
            // Returns an already invalidated scope until the process controller exists.
            return _emulatorProcessController?.GetEmulatorReadyScope() ?? Scoped<IEmulatorReadyController>.Invalidated;
        }

        public async Task WaitUntilEmulatorReadyScopeAvailableAsync(
            CancellationToken cancellationToken)
        {
            // Unlike StartEmulatorAsync this waits without a timeout; a faulted or canceled
            // initialization rethrows here.
            await _initializedSource.Task.WaitAsync(cancellationToken);
            await _emulatorProcessController.WaitUntilEmulatorReadyScopeAvailableAsync(
                cancellationToken);
        }

        public Task<bool> SuspendEmulatorAsync()
        {
            // Reports false before initialization instead of throwing.
            return _kiwiEmulatorModule?.RequestController.SuspendVmAsync(new SuspendVmRequest())
                ?? Task.FromResult(false);
        }

        public Task<bool> ResumeEmulatorAsync()
        {
            return _kiwiEmulatorModule?.RequestController.ResumeVmAsync(new ResumeVmRequest())
                ?? Task.FromResult(false);
        }

        /// <summary>
        /// Completes immediately without uploading before initialization.
        /// </summary>
        public Task UploadCrashReportAsync(CrashReportRequest request)
        {
            return _kiwiEmulatorModule?.RequestController.UploadCrashReportAsync(request)
                ?? Task.CompletedTask;
        }

        public void RecordAppLaunchResult(bool success)
        {
            // Silently ignored before initialization.
            _kiwiEmulatorModule?.RecordAppLaunchResult(success);
        }

        /// <summary>
        /// Contains the logic required to construct instances of <see cref="EmulatorController"/>.
        /// </summary>
        public class Factory
        {
            /// <summary>
            /// Holds the injected dependencies so Create only needs the two per-instance callbacks.
            /// </summary>
            private readonly IStageManager _stageManager;
            private readonly IResolvable<IKiwiEmulatorModule> _kiwiEmulatorModule;
            private readonly EmulatorStateLogger.Factory _emulatorStateLoggerFactory;
            private readonly EmulatorLifecycleStageHandler.Factory _emulatorLifecycleStageHandlerFactory;
            private readonly EmulatorProcessController.Factory _emulatorProcessControllerFactory;
            private readonly IBssConfigurationProvider _bssConfigurationProvider;
            private readonly IUserDataModule _userDataModule;
            private readonly IPhenotypeModule _phenotypeModule;

            public Factory(
                IStageManager stageManager,
                IResolvable<IKiwiEmulatorModule> kiwiEmulatorModule,
                EmulatorStateLogger.Factory emulatorStateLoggerFactory,
                EmulatorLifecycleStageHandler.Factory emulatorLifecycleStageHandlerFactory,
                EmulatorProcessController.Factory emulatorProcessControllerFactory,
                IBssConfigurationProvider bssConfigurationProvider,
                IUserDataModule userDataModule,
                IPhenotypeModule phenotypeModule)
            {
                _stageManager = stageManager;
                _kiwiEmulatorModule = kiwiEmulatorModule;
                _emulatorStateLoggerFactory = emulatorStateLoggerFactory;
                _emulatorLifecycleStageHandlerFactory = emulatorLifecycleStageHandlerFactory;
                _emulatorProcessControllerFactory = emulatorProcessControllerFactory;
                _bssConfigurationProvider = bssConfigurationProvider;
                _userDataModule = userDataModule;
                _phenotypeModule = phenotypeModule;
            }

            /// <summary>
            /// Each call builds a new controller sharing the same injected dependencies.
            /// </summary>
            public EmulatorController Create(
                Action<IKiwiEmulatorModule> registerKiwiEmulatorModuleEventHandlers,
                Action<IKiwiEmulatorModule> unregisterKiwiEmulatorModuleEventHandlers)
            {
                return new EmulatorController(
                   _stageManager,
                   _kiwiEmulatorModule,
                   _emulatorStateLoggerFactory,
                   _emulatorLifecycleStageHandlerFactory,
                   _emulatorProcessControllerFactory,
                   _bssConfigurationProvider,
                   _userDataModule,
                   _phenotypeModule,
                   registerKiwiEmulatorModuleEventHandlers,
                   unregisterKiwiEmulatorModuleEventHandlers);
            }
        }
    }
}
