/*
 * Drives the lifecycle of one emulator process. StartAsync moves the observable state from
 * NotRunning to Starting and runs a background sequence that prepares userdata, checks out flags,
 * builds the configuration, opens the host-side pipe listeners, builds the command line, launches
 * the process and then marks the state Running. StopAsync moves the state to Stopping and waits
 * briefly for guest ACPI. DoStop then exits the process, tears down the per-launch units and
 * returns the state to NotRunning. Shared task sources let concurrent start or stop callers await
 * one operation. A stop during startup completes the start task, which the start sequence checks
 * at several points so it can abort.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.Errors;
using Google.Hpe.Service.Keystore;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.KiwiEmulator.GpuControl;
using Google.Hpe.Service.KiwiEmulator.KiwiTombstoned;
using Google.Hpe.Service.KiwiEmulator.Lmkd;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.KiwiEmulator.Window;
using Google.Hpe.Service.Nexus;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SecureEnv;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.SystemUtilization;
using Google.Hpe.Service.UserData;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util.Processes;
using Google.Play.Games.Utils;
using Google.Play.Games.Utils.AutoFactory;
using BackupStatus = Google.Hpe.Service.Keystore.PersistentKeystoreModuleState.Types.BackupStatus;
using HypervisorType = Google.Play.Games.HardwareAssessor.HypervisorType;
using Resources = Google.Play.Games.Service.Resources;

namespace Google.Hpe.Service.KiwiEmulator
{
    public sealed partial class KiwiEmulator : ScopeHosted, IKiwiEmulator
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// File names that BackupEmulatorLogs deletes, rather than backs up, when it finds them in
        /// the emulator logs directory; other files there are kept and may be backed up.
        /// </summary>
        private static readonly string[] _emulatorRemovedLogs =
        {
            "main_stderr.log",
            "main_stdout.log",
            "main_syslog.log",
        };

        /// <summary>
        /// Start task shared by every StartAsync caller of the current launch. It is published
        /// inside the mutation that creates Starting. It completes with success when the state
        /// reaches Running, or with failure from HandleEmulatorStartError or StopAsync, and those
        /// two also clear it. Volatile because background tasks read and swap it.
        /// </summary>
        private volatile TaskCompletionSource<EmulatorStartResult> _currentEmulatorStartTaskSource;
        /// <summary>
        /// Stop task shared by StopAsync callers while a stop is in progress. It is created when
        /// the state first enters Stopping, and the background stop completes it with true and
        /// clears it once DoStop returns or throws. GetCurrentStoppingTask exposes it.
        /// </summary>
        private volatile TaskCompletionSource<bool> _currentEmulatorStopTaskSource;
        
        /// <summary>
        /// Scope that hosts the per-launch units. A new one is adopted on each start, and
        /// TearDownKiwiEmulatorUnits swaps it to null and invalidates it, so the units it hosts end
        /// together.
        /// </summary>
        private IAdopted<KiwiEmulatorProcessScope> _kiwiEmulatorProcessScope;

        /// <summary>
        /// Suffix passed to LogUtil with the serial log path, both when backing the log up before a
        /// launch and when marking it after a stop with ProxyExitRequested.
        /// </summary>
        private const string SerialLogFileCheckSuffix = ".u.";
        /// <summary>
        /// Crash report annotation that holds the current session id; it is set when Starting is
        /// created and removed at the end of teardown.
        /// </summary>
        private const string KiwiSessionAnnotationKey = "kiwi_session";
        /// <summary>
        /// Size in bytes, compared with FileInfo.Length, above which the Vulkan memory log is
        /// backed up before a launch; a file of exactly 5120 bytes is left in place.
        /// </summary>
        private const long MemoryLogBackupThreshold = 5120;
        /// <summary>
        /// Minimum guest boot RAM in MB. It replaces the flag value when the Vulkan stack is in use
        /// or when the page file is not automatically managed.
        /// </summary>
        private const int CustomModeMinimumRamAllocationMb = 3072;
        /// <summary>
        /// Test code added to the recorder state when newly created userdata uses an
        /// ext4-compatible disk configuration.
        /// </summary>
        private const int BattlestarUserExt4EligibleUserLevel = 21949;
        /// <summary>
        /// Longest time the background stop waits for guest ACPI to become available before exiting
        /// the process anyway.
        /// </summary>
        private static readonly TimeSpan _gracefulAcpiShutdownPossibleTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Memory policy built on each start by GetMemoryRecommendationAsync, dynamic or static
        /// according to _dynamicMemoryManagementEnabled; the minimum memory mode methods use it
        /// afterwards.
        /// </summary>
        private IKiwiEmulatorMemoryPolicy _memoryPolicy;
        private readonly IKiwiEmulatorModule _kiwiEmulatorModule;
        private readonly MutableProtoObservable<KiwiEmulatorState> _kiwiEmulatorState;
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IPhenotypeController _phenotypeController;
        private readonly ISystemCompatibilityModule _systemCompatibilityModule;
        private readonly ISystemSettingsModule _systemSettingsModule;
        private readonly IHardwareProvider _hardwareProvider;
        private readonly IUserDataModule _userDataModule;
        private readonly IKiwiEmulatorScopedController _scopedController;
        private readonly IRecorderLogger _recorderLogger;
        private readonly IRecorderState _recorderState;
        private readonly IJobObject _jobObject;
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly IHypervisorController _hypervisorController;
        private readonly Func<IKiwiEmulator.GracefulExitDetails> _exitEmulatorGracefully;
        private readonly ILogDirectory _logDirectory;
        private readonly IMultiWindowFlags _multiWindowFlags;
        private readonly IEventSchedulerFactory _eventSchedulerFactory;
        private readonly IDelayer _delayer;
        private readonly IBssConfigurationProvider _bssConfigurationProvider;
        private readonly IBssCrashReporter _crashReporter;
        private readonly IDataStore _dataStore;
        private readonly IHardwareInfoModule _hardwareInfoModule;
        private readonly IGraphicsSettingsAdapter _graphicsSettingsAdapter;
        private readonly IEmulatorBlockDeviceAdapter _emulatorBlockDeviceAdapter;
        private readonly IVulkanLayerInfo _vulkanLayerInfo;
        /// <summary>
        /// Configuration of the current or last launch. A new start disposes any previous one
        /// before creating its replacement, and teardown swaps it to null and disposes it.
        /// </summary>
        private IKiwiEmulatorConfiguration _kiwiEmulatorConfig;
        private readonly ISecureEnvCommUnitFactory _secureEnvCommUnitFactory;
        private readonly INexusRequirementsModule _nexusRequirementsModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly TimeZoneUtils _timeZoneUtils;
        private readonly IKiwiEmulatorSnapshotController _kiwiEmulatorSnapshotController;
        private readonly IKeystoreModule _keystoreModule;

        /// <summary>
        /// Flags snapshot checked out for the current launch and checked back in once at teardown.
        /// IsDataWipeDialogEnabled also reads it and treats no checkout as disabled.
        /// </summary>
        private BattlestarFlagsCheckout _emulatorLifetimeFlags;
        /// <summary>
        /// Wrapper of the running emulator process. It is cleared after the exit handler has raised
        /// EmulatorStopped, or by Dispose; DoStop and GetEmulatorStoppedArgs read it while it is
        /// still set.
        /// </summary>
        private volatile KiwiEmulatorProcessWrapper _emulatorProcessWrapper;
        private IPcsCommUnit _pcsCommUnit;
        private IGpuControlCommUnit _gpuControlCommUnit;
        private ILmkdCommUnit _lmkdCommUnit;
        private IEmulatorWindowUnit _emulatorWindowUnit;
        private IKiwiVmCommUnit _kiwiVmCommUnit;
        private ISecureEnvCommUnit _secureEnvCommUnit;
        private IAudioControlUnit _audioControlUnit;
        private IKiwiTombstonedCommUnit _kiwiTombstonedCommUnit;
        /// <summary>
        /// Set once by Dispose. StartAsync throws once it is set, and a second Dispose does
        /// nothing.
        /// </summary>
        private bool _disposed;
        private ISystemUsageMonitor _diskUsageMonitor;
        private readonly INexusOdmModule _nexusOdmModule;
        private readonly IDialogService _dialogService;
        private readonly IKernel32NativeMethods _kernel32NativeMethods;
        private readonly IUser32NativeMethods _user32NativeMethods;
        private bool _isUserDataNewlyCreated;
        /// <summary>
        /// Guest disk layout chosen during userdata preparation; it later supplies the preferred
        /// filesystem and the ext4 eligibility check.
        /// </summary>
        private GuestDiskConfig _diskConfig;

        /// <summary>
        /// Indicates whether dynamic memory management is enabled for this emulator. This is
        /// immutable except in that a flex memory fallback may disable it.
        /// </summary>
        private bool _dynamicMemoryManagementEnabled;
        
        /// <summary>
        /// Launch duration timer for gathering diagnostics.
        /// </summary>
        private IDurationTimer _durationTimer;

        /// <summary>
        /// Log file paths computed at each launch.
        /// </summary>
        private string _emulatorSerialLogFile;
        private string _emulatorLogsDirectory;
        private string _emulatorMiscFile;
        /// <summary>
        /// Exit method that DoStop records after a graceful exit request. It is reset on each
        /// launch, and GetEmulatorStoppedArgs uses it only when the wrapper reports Unspecified.
        /// </summary>
        private EmulatorExitMethod _emulatorProcessExitMethod = EmulatorExitMethod.Unspecified;

        /// <summary>
        /// File transfer service.
        /// </summary>
        private IFileTransferCommService _fileTransferCommService;

        /// <summary>
        /// Stores the dependencies. All are required except the disk space monitor and the dialog
        /// service, which may be null; without a dialog service no userdata error dialog is shown.
        /// The block device adapter goes through Host on this instance. The snapshot controller is
        /// built here with a reference back to this emulator and to the state observable.
        /// </summary>
        [AutoFactory(
            FactoryBaseType = typeof(IKiwiEmulator.IFactory),
            ReturnType = typeof(IKiwiEmulator))]
        internal KiwiEmulator(
            IKiwiEmulatorModule kiwiEmulatorModule,
            MutableProtoObservable<KiwiEmulatorState> kiwiEmulatorState,
            IPhenotypeFlagsController phenotypeFlagsController,
            [Injected] IPhenotypeModule phenotypeModule,
            IPhenotypeController phenotypeController,
            [Injected] ISystemCompatibilityModule systemCompatibilityModule,
            [Injected] ISystemSettingsModule systemSettingsModule,
            IHardwareProvider hardwareProvider,
            [Injected] IUserDataModule userDataModule,
            IKiwiEmulatorScopedController scopedController,
            [Injected] IJobObject jobObject,
            [Injected] IRuntimeSettingsModule runtimeSettingsModule,
            IHypervisorController hypervisorController,
            IRecorderLogger recorderLogger,
            IRecorderState recorderState,
            Func<IKiwiEmulator.GracefulExitDetails> exitEmulatorGracefully,
            [Injected] ILogDirectory logDirectory,
            [Injected] IMultiWindowFlags multiWindowFlags,
            [Injected] IEventSchedulerFactory eventSchedulerFactory,
            [Injected] IDelayer delayer,
            [Injected] IHardwareInfoModule hardwareInfoModule,
            [Injected] IGraphicsSettingsAdapter graphicsSettingsAdapter,
            [Injected] IEmulatorBlockDeviceAdapter emulatorBlockDeviceAdapter,
            [Injected] IVulkanLayerInfo vulkanLayerInfo,
            bool dynamicMemoryManagementEnabled,
            [Injected] IBssConfigurationProvider bssConfigurationProvider,
            [Injected] IDataStore dataStore,
            [Injected] IStatePersister statePersister,
            [Injected] IIoOperations ioOperations,
            [Injected] INexusRequirementsModule nexusRequirementsModule,
            [Injected] IBattlestarEnvironment battlestarEnvironment,
            [Injected] TimeZoneUtils timeZoneUtils,
            [Injected] IHardwareCompatibilityLib hardwareCompatibilityLib,
            [Injected] IBssCrashReporter crashReporter,
            [Injected] ISecureEnvCommUnitFactory secureEnvCommUnitFactory,
            [Injected] INexusOdmModule nexusOdmModule,
            [Injected] IKeystoreModule keystoreModule,
            [Injected] IKernel32NativeMethods kernel32NativeMethods,
            [Injected] IUser32NativeMethods user32NativeMethods,
            [Injected] IAvailableDiskSpaceMonitor diskSpaceMonitor = null,
            [Injected] IDialogService dialogService = null)
            : base(null)
        {
            _kiwiEmulatorModule = Require.NotNull(kiwiEmulatorModule);
            _kiwiEmulatorState = Require.NotNull(kiwiEmulatorState);
            _phenotypeFlagsController = Require.NotNull(phenotypeFlagsController);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _phenotypeController = Require.NotNull(phenotypeController);
            _systemCompatibilityModule = Require.NotNull(systemCompatibilityModule);
            _systemSettingsModule = Require.NotNull(systemSettingsModule);
            _hardwareProvider = Require.NotNull(hardwareProvider);
            _userDataModule = Require.NotNull(userDataModule);
            _scopedController = Require.NotNull(scopedController);
            _jobObject = Require.NotNull(jobObject);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _hypervisorController = Require.NotNull(hypervisorController);
            _exitEmulatorGracefully = Require.NotNull(exitEmulatorGracefully);
            _logDirectory = Require.NotNull(logDirectory);
            _multiWindowFlags = Require.NotNull(multiWindowFlags);
            _eventSchedulerFactory = Require.NotNull(eventSchedulerFactory);
            _delayer = Require.NotNull(delayer);
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _graphicsSettingsAdapter = Require.NotNull(graphicsSettingsAdapter);
            _emulatorBlockDeviceAdapter = Host(Require.NotNull(emulatorBlockDeviceAdapter));
            _vulkanLayerInfo = Require.NotNull(vulkanLayerInfo);
            _dynamicMemoryManagementEnabled = dynamicMemoryManagementEnabled;
            _bssConfigurationProvider = Require.NotNull(bssConfigurationProvider);
            _dataStore = Require.NotNull(dataStore);
            _recorderLogger = Require.NotNull(recorderLogger);
            _recorderState = Require.NotNull(recorderState);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _timeZoneUtils = Require.NotNull(timeZoneUtils);
            _nexusRequirementsModule = Require.NotNull(nexusRequirementsModule);
            _secureEnvCommUnitFactory = Require.NotNull(secureEnvCommUnitFactory);
            _crashReporter = Require.NotNull(crashReporter);
            _nexusOdmModule = Require.NotNull(nexusOdmModule);
            _keystoreModule = Require.NotNull(keystoreModule);
            _kernel32NativeMethods = Require.NotNull(kernel32NativeMethods);
            _user32NativeMethods = Require.NotNull(user32NativeMethods);
            _dialogService = dialogService;

            // The snapshot controller gets the state observable rather than the mutable state, so
            // it can watch launches but not mutate them.
            _log.Debug($"creating snapshot controller");
            _kiwiEmulatorSnapshotController = new KiwiEmulatorSnapshotController(
                this, userDataModule, dataStore, Require.NotNull(statePersister),
                Require.NotNull(ioOperations), recorderLogger, diskSpaceMonitor,
                _kiwiEmulatorState.AsStateObservable, hypervisorController,
                hardwareCompatibilityLib);
            _log.Debug($"created snapshot controller");
        }
        
        /// <summary>
        /// Per-launch units created during startup. Each property returns null before the first
        /// start and after teardown.
        /// </summary>
        public IPcsCommUnit PcsCommUnit => _pcsCommUnit;
        public IKiwiVmCommUnit KiwiVmCommUnit => _kiwiVmCommUnit;
        public ISecureEnvCommUnit SecureEnvCommUnit => _secureEnvCommUnit;
        public IGpuControlCommUnit GpuControlCommUnit => _gpuControlCommUnit;
        public IEmulatorWindowUnit EmulatorWindowUnit => _emulatorWindowUnit;
        public IKiwiEmulatorSnapshotController SnapshotController => _kiwiEmulatorSnapshotController;
        /// <summary>
        /// Null when no flags snapshot is checked out, that is before the flag checkout in a start
        /// and after teardown.
        /// </summary>
        public ExperimentFlagSnapshot.Types.Features.Types.KiwiEmulatorFeature EmulatorLifetimeFlags =>
            _emulatorLifetimeFlags?.Snapshot.Features.KiwiEmulatorFeature;
        public ExperimentFlagSnapshot ExperimentFlagCheckout =>
            _emulatorLifetimeFlags?.Snapshot;

        public IKiwiEmulatorMemoryPolicy MemoryPolicy => _memoryPolicy;
        public IDurationTimer DurationTimer => _durationTimer;
        public string EmulatorSerialLogFile => _emulatorSerialLogFile;
        
        /// <summary>
        /// Graphics API chosen by the configuration of the current launch; it is reset to
        /// Unspecified on start failure and after a stop.
        /// </summary>
        public GraphicsApiType GraphicsApiInUse { get; private set; } = GraphicsApiType.Unspecified;

        public IAudioControlUnit AudioControlUnit => _audioControlUnit;
        public IKiwiTombstonedCommUnit KiwiTombstonedCommUnit => _kiwiTombstonedCommUnit;
        public IFileTransferCommService FileTransferCommService => _fileTransferCommService;

        /// <summary>
        /// Indicates whether the userdata was newly created during the most recent preparation,
        /// or whether it was preexisting.
        /// </summary>
        public bool IsUserDataNewlyCreated => _isUserDataNewlyCreated;

        /// <summary>
        /// Unspecified until userdata preparation has produced a disk configuration.
        /// </summary>
        public GuestFilesystemType PreferredFilesystemType =>
            _diskConfig?.PreferredFilesystemType ?? GuestFilesystemType.Unspecified;

        /// <summary>
        /// EmulatorStarted is raised just after the process starts, before the state reaches
        /// Running. EmulatorStopping is raised at the start of DoStop, and EmulatorStopped once the
        /// process exit has been handled.
        /// </summary>
        public event EventHandler<EmulatorStartedArgs> EmulatorStarted;
        public event EventHandler EmulatorStopping;
        public event EventHandler<EmulatorStoppedArgs> EmulatorStopped;

        /// <summary>
        /// Only a NotRunning state starts a launch. The mutation creates Starting with a new
        /// session id, a launch type of DataCreation when no userdata set id exists yet, and the
        /// start timestamps, then publishes a fresh task source. The work runs as a background
        /// operation while the caller awaits the task source, so the result arrives when the
        /// emulator reaches Running or the start fails or is stopped.
        /// </summary>
        public async Task<EmulatorStartResult> StartAsync()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Kiwi emulator has been disposed.");
            }

            TaskCompletionSource<EmulatorStartResult> currentEmulatorStartTaskSource = null;
            // The lambda captures the existing task source before checking the state, so a caller
            // arriving during an active launch can join it.
            if (!_kiwiEmulatorState.Mutate(state =>
                {
                    currentEmulatorStartTaskSource = _currentEmulatorStartTaskSource;
                    if (null == state.NotRunning)
                    {
                        return false;
                    }

                    // A new timer for each launch; every phase duration recorded during startup is
                    // created from it.
                    _durationTimer = new DurationTimer();
                    var start = _durationTimer.CreateDuration();
                    state.Starting = new Starting
                    {
                        SessionInfo = new EmulatorSessionInfo
                        {
                            SessionId = Guid.NewGuid().ToString(),
                            LaunchType = string.IsNullOrEmpty(_userDataModule.UserDataController.GetUserDataSetId()) ?
                                EmulatorSessionInfo.Types.EmulatorLaunchType.DataCreation :
                                EmulatorSessionInfo.Types.EmulatorLaunchType.NormalLaunch,
                            TotalLaunchDuration = start.Clone(),
                            PreLaunchTiming = new EmulatorPreLaunchTiming
                            {
                                TotalDuration = start.Clone(),
                            },
                        },
                    };

                    _crashReporter.UpdateAnnotation(
                        KiwiSessionAnnotationKey,
                        state.Starting.SessionInfo.SessionId);

                    currentEmulatorStartTaskSource = new TaskCompletionSource<EmulatorStartResult>();
                    _currentEmulatorStartTaskSource = currentEmulatorStartTaskSource;
                    return true;
                }))
            {
                // While Starting, or Running after success (the source is kept until a stop), the
                // caller gets that launch's result. For example, a second StartAsync while Running
                // returns the earlier success at once. With no source, as after a stop has cleared
                // it, the call fails at once with reason Unspecified.
                if (currentEmulatorStartTaskSource != null)
                {
                    return await currentEmulatorStartTaskSource.Task;
                }

                return new EmulatorStartResult
                {
                    Failure = new EmulatorStartResult.Types.Failure
                    {
                        Reason = Stopping.Types.StoppingReason.Unspecified,
                    },
                };
            }

            BackgroundOperations.Add(DoStartAsync(currentEmulatorStartTaskSource));
            
            return await currentEmulatorStartTaskSource.Task;
        }

        /// <summary>
        /// Logs the rendering GPU together with all adapters and the Nexus eligibility checks, then
        /// records the GPU in the state. Startup runs it in the background when the configuration
        /// already knows the requested GPU; being public, it can also be called later once a GPU is
        /// chosen.
        /// </summary>
        public async Task UpdateAndLogGpuSelectionAsync(GpuAdapter renderingGpu)
        {
            var hwDetails = new HwDetails
            {
                Gpus =
                {
                    HardwareDetailsRetriever.GetGpusWithDriverCurrentness(renderingGpu,
                        await _hardwareInfoModule.GetGpuAdaptersAsync())
                }
            };

            var isGpuRdna = renderingGpu.IsRdnaGpu();
            
            // The ODM cab check looks for the GPU's Nexus cab file on disk directly.
            var nexusEligibilityDetails = new NexusEligibilityDetails
            {
                IsGpuSupported = renderingGpu.IsSupportedDevice(),
                IsDriverCompatible = await _nexusRequirementsModule.IsDriverCompatibleAsync(renderingGpu, Google.Hpe.HardwareInfo.Nexus.MatchLevel.Driver),
                IsOdmCabPresent = File.Exists(renderingGpu.NexusCabFile),
                IsGpuRdna = isGpuRdna
            };

            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.CollectedRenderingGpuInfo,
                new RecordDetails
                {
                    HwDetails = hwDetails,
                    NexusEligibilityDetails = nexusEligibilityDetails
                });

            _kiwiEmulatorState.Mutate(state =>
            {
                // Skips the mutation when the same LUID and driver version are already recorded,
                // so a repeated call for an unchanged GPU leaves the state alone. A driver update
                // on the same adapter still replaces the record.
                if (state.HasSelectedGpu() &&
                    state.SelectedGpu.Luid == renderingGpu.Luid &&
                    state.SelectedGpu.DriverVersion == renderingGpu.DriverVersion)
                {
                    return false;
                }

                state.SelectedGpu = new KiwiEmulatorState.Types.SelectedGpu
                {
                    Luid = renderingGpu.Luid,
                    DriverVersion = renderingGpu.DriverVersion,
                    VendorId = renderingGpu.VendorId,
                    IsRdna = isGpuRdna
                };

                _log.Info($"Updating kiwi emulator state with selected gpu: ${renderingGpu.Name}, luid: ",
                    $"${renderingGpu.Luid}, driver version: ${renderingGpu.DriverVersion}");

                return true;
            });
        }

        /// <summary>
        /// Acts only when the requested GPU is NVIDIA. It runs nvapi.exe from the service directory
        /// with the emulator executable's full path as one quoted argument, inside the service job
        /// object, and waits for it to exit. Stdout is logged as info and stderr as a warning; the
        /// exit code is not checked. Exceptions reach the caller, which logs them and continues.
        /// </summary>
        private async Task Config3DSettingAsync(IKiwiEmulatorConfiguration configuration)
        {
            if (configuration.GraphicsSetting.RequestedGpu?.IsNvidia == true)
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = Path.Combine(_battlestarEnvironment.ServiceExeDir, "nvapi.exe"),
                    Arguments = $"\"{Path.GetFullPath(configuration.Executable)}\"",
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                FullOutputCapturingProcessWrapper process = new FullOutputCapturingProcessWrapper(_jobObject, psi);
                process.Start();
                await process.WaitForExitAsync();
                string output = await process.ReadAllStandardOutputAfterExitAsync();
                string errorOutput = await process.ReadAllStandardErrorAfterExitAsync();

                if (!string.IsNullOrEmpty(output))
                {
                    _log.Info($"\n{output}");
                }
                if (!string.IsNullOrEmpty(errorOutput))
                {
                    _log.Warn($"\n{errorOutput}");
                }
            }
        }

        /// <summary>
        /// Any exception in the start sequence ends the start with InitializationException, so the
        /// background task does not fault silently. It then records a simulated crash; a failure
        /// while recording is only logged.
        /// </summary>
        private async Task DoStartAsync(TaskCompletionSource<EmulatorStartResult> currentEmulatorStartTaskSource)
        {
            try
            {
                await DoStartInternalAsync(currentEmulatorStartTaskSource);
            }
            catch (Exception e)
            {
                _log.Error($"exception thrown while starting emulator {e:full}");
                HandleEmulatorStartError(Stopping.Types.StoppingReason.InitializationException, currentEmulatorStartTaskSource);
                try
                {
                    _crashReporter.RecordSimulatedCrash("exception thrown while starting emulator", e);
                }
                catch (Exception ex)
                {
                    _log.Error($"unable to record simulated crash for start emulator failure: {ex:full}");
                }
            }
        }

        /// <summary>
        /// Each failing check ends the start through HandleEmulatorStartError with its own reason
        /// and returns. Steps that only tune the launch log their exceptions and continue: D3D
        /// settings, the compatibility registry, fragment counting and BsTrace. Order matters in
        /// several places: LMKD must listen before the memory policy is built, PCS must listen
        /// before its ports are read, and the logs directory must exist before log backup lists it.
        /// </summary>
        private async Task DoStartInternalAsync(TaskCompletionSource<EmulatorStartResult> currentEmulatorStartTaskSource)
        {
            _hypervisorController.LogCompatibilityInfo();
            // The compatibility wait is cancelled by the host invalidation token.
            if (!await _systemCompatibilityModule.SystemIsCompatibleState.GetCurrentStateAsync(HostInvalidationToken))
            {
                HandleEmulatorStartError(
                    Stopping.Types.StoppingReason.SystemCompatibilityNotBestEffortMet,
                    currentEmulatorStartTaskSource);
                return;
            }
            _vulkanLayerInfo.Refresh();

            _log.Info($"logging hardware, software and network details before starting emulator.");
            // Detail logging runs alongside the rest of startup and does not delay it.
            BackgroundOperations.Add(LogStartupDetailsAsync());
            BackgroundOperations.Add(LogNetworkDetailsAsync());

            // The emulator may stopped while we were activating and preparing userdata.
            if (currentEmulatorStartTaskSource.Task.IsCompleted)
            {
                _log.Info($"emulator has been stopped or is stopping so abort emulator start.");
                return;
            }

            _log.Info($"preparing the user data for the emulator.");
            // Sets _diskConfig and _isUserDataNewlyCreated, both of which are read just below.
            await PrepareUserDataAsync();
            
            // The emulator may stopped while we were activating and preparing userdata.
            if (currentEmulatorStartTaskSource.Task.IsCompleted)
            {
                _log.Info($"emulator has been stopped or is stopping so abort emulator start.");
                return;
            }
            
            var userDataModuleState = _userDataModule.ObservableUserDataModuleState.GetCurrentState();
            // Preparation details are optional; when they are absent, the userdata events are
            // logged without details.
            RecordDetails userDataPreparationRecordDetails = _kiwiEmulatorModule.GetUserDataPreparationDetails() is { } userDataPreparationDetails
                ? new RecordDetails { UserdataPreparationDetails = userDataPreparationDetails }
                : null;

            // An error takes precedence. Success is logged only when the state reports userdata
            // ready; a state with neither continues without either event.
            if (null != userDataModuleState.UserDataError)
            {
                _recorderLogger.LogInstantEvent(BattlestarEventCode.UserdataPreparationError, userDataPreparationRecordDetails);
                
                HandleUserDataError(currentEmulatorStartTaskSource);
                return;
            }

            if (null != userDataModuleState.UserDataReady)
            {
                _log.Info($"Userdata Preparation Completed");
                _recorderLogger.LogInstantEvent(BattlestarEventCode.UserdataPreparationSuccess, userDataPreparationRecordDetails);
                // Example: a newly created userdata image with an ext4-compatible config adds the
                // test code; a preexisting image never does.
                if (_diskConfig.IsExt4Compatible && _isUserDataNewlyCreated)
                {
                    _recorderState.AddTestCode(BattlestarUserExt4EligibleUserLevel);
                }
            }

            _log.Info($"waiting for initial Phenotype flags sync attempt to finish.");
            // Bounded by the module's default initial sync timeout, so the snapshot checked out
            // below can include freshly synced flags.
            await PhenotypeFlagsInitialSyncAttemptAsync();

            _log.Info($"checking out Phenotype flags for the emulator.");
            // Checked out once per launch and held for the emulator's whole lifetime, then checked
            // in at teardown.
            var emulatorLifetimeFlags = _phenotypeController.CheckOutFlagsSnapshot(
                IPhenotypeModule.SnapshotUseSite.KiwiEmulatorLaunch);
            _emulatorLifetimeFlags = emulatorLifetimeFlags;

            // clean up old configuration in case a fallback path is used
            if (null != _kiwiEmulatorConfig)
            {
                _log.Info($"Disposing previous configuration");
                _kiwiEmulatorConfig.Dispose();
            }
            
            _log.Info($"initializing configuration for the emulator.");
            // Forced PTI disabling and detailed fault logging come from the current emulator state
            // at this moment, not from the flags snapshot.
            var kiwiEmulatorConfig = await InitializeConfigurationAsync(
                emulatorLifetimeFlags,
                _diskConfig.PreferredFilesystemType,
                _bssConfigurationProvider.EmulatorFeaturePolicy,
                _kiwiEmulatorState.GetCurrentState().ForcePtiDisabled,
                _kiwiEmulatorState.GetCurrentState().EnableDetailedFaultLogging);
            _kiwiEmulatorConfig = kiwiEmulatorConfig;
            _log.Info($"emulator configuration initialized.");

            // Set before the session invariants and the checks below, which branch on it.
            GraphicsApiInUse = kiwiEmulatorConfig.GraphicsSetting.GraphicsStackSelectionInfo.GraphicsApiType;

            _log.Info($"adding session invariants for current emulator process.");
            _recorderState.MergeSessionInvariants(new SessionInvariants
            {
                Gpu = kiwiEmulatorConfig.GraphicsSetting.GpuInvariants,
                Graphics = new GraphicsInvariants
                {
                    BackendApiType = GraphicsApiInUse,
                    GraphicsStackOverride = _runtimeSettingsModule.GraphicsStackOverrideMode !=
                        RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.Unspecified,
                    HwGpuScheduler = Retriever.GetHwGpuSchedulerEnabled()
                }
            });

            // Only GLES launches record the Vulkan unsupported reason, cast to a number, as the
            // event descriptor.
            if (GraphicsApiInUse == GraphicsApiType.Gles)
            {
                _log.Info($"logging guest angle unsupported reason");
#pragma warning disable 618
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.CollectedGuestAngleUnsupportedReason,
                    (long)(await _hardwareInfoModule.GetVulkanSupportAsync()).UnsupportedReason,
                    null);
#pragma warning restore 618
            }

            // With a requested GPU, the selection is logged in the background and not awaited;
            // without one it is left to graphics stack selection, as the log says.
            if (kiwiEmulatorConfig.GraphicsSetting.RequestedGpu != null)
            {
                BackgroundOperations.Add(
                    UpdateAndLogGpuSelectionAsync(
                        (GpuAdapter) kiwiEmulatorConfig.GraphicsSetting.RequestedGpu));
            }
            else
            {
                _log.Info($"Rendering gpu not known at emulator startup. Will defer to graphics stack selection.");
            }

            // Always disable NV optimus and AMD Switchable GPU (both APU/dGPU) when D3DAPI is enabled.
            // Since D3D-in-vulkan will create device based on DXGI Enumerator
            // Disable NV switchable graphics and AMD priority. Both of them can guarantee that Enumerator will only enumerate dGPU when D3DAPI is enabled
            if (emulatorLifetimeFlags.Snapshot.Features.KiwiEmulatorFeature.EnableD3DPresent)
            {
                try
                {
                    await Config3DSettingAsync(kiwiEmulatorConfig);
                }
                catch (Exception ex)
                {
                    _log.Warn($"Error while config driver setting: {ex}");
                }
            }

            // The executable's DirectX GPU preference is upgraded only when the requested GPU
            // reports the windowed-game dual graphics capability and the OS build qualifies. Any
            // failure is logged and startup continues.
            if (kiwiEmulatorConfig.GraphicsSetting.RequestedGpu != null &&
                kiwiEmulatorConfig.GraphicsSetting.RequestedGpu?.DualGraphicsCapability == DualGraphicsCapability.DualGraphicsOptimizationForWindowedGames)
            {
                // Skip the call on machines where environment does not support windowed game optimization.
                try
                {
                    if (await SupportWindowedGameOptimizationAsync())
                    {
                        // Turn the optimizations for windowed games on.
                        CompatibilityFixer.UpgradeDirectXUserGpuPreference(
                            kiwiEmulatorConfig.Executable);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn($"Error while turn optimizations for windowed games on: {ex}");
                }
            }

            // The emulator executable and the GPU memory check executable both have their
            // compatibility-layer registry entries checked; a true result means flags were
            // stripped. Errors are logged and do not stop the start.
            try
            {
                if (CompatibilityFixer.FixCompatLayerRegistry(
                    kiwiEmulatorConfig.Executable, true))
                {
                    _log.Warn($"Stripped bad emulator registry compatibility flags.");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error while stripping emulator registry compatibility flags: {ex:full}");
            }

            try
            {
                if (CompatibilityFixer.FixCompatLayerRegistry(
                    Service.Properties.EmulatorSettings.Default.
                    GpuMemoryCheckExecutable, true))
                {
                    _log.Warn($"Stripped bad gpu_memory_check registry compatibility flags.");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error while stripping gpu_memory_check registry compatibility flags: {ex:full}");
            }

            _log.Info($"Testing access of emulator file systems.");
            // Only devices whose file handle does not already exist are checked. Each path is
            // opened read-write unless ReadOnly is true, and a null ReadOnly counts as writable.
            // All stops at the first inaccessible device, and an empty list passes. Example:
            // device A with ReadOnly null is opened read-write and device B with ReadOnly true
            // read-only.
            if (!kiwiEmulatorConfig.BlockDevices.BlockDevices
                // Ignore pre-existing files
                .Where(d => !d.Disk.FileHandleExists).All(
                    d => CheckDiskAccess(
                            d.Disk.Path, !d.Disk.ReadOnly.GetValueOrDefault())))
            {
                HandleEmulatorStartError(
                    Stopping.Types.StoppingReason.BlockDeviceAccessError,
                    currentEmulatorStartTaskSource);
                return;
            }

            // Vulkan RDNAV requires odm partitions
            if (GraphicsApiInUse == GraphicsApiType.Vulkan)
            {
                // A Vulkan launch needs at least one device with an existing file handle whose
                // partition name contains odm; otherwise it fails with MissingOdmPartition.
                if (!kiwiEmulatorConfig.BlockDevices.BlockDevices
                     .Any(d => d.Disk.FileHandleExists && d.PartitionName.Contains("odm")))
                {
                    HandleEmulatorStartError(
                        Stopping.Types.StoppingReason.MissingOdmPartition,
                        currentEmulatorStartTaskSource);
                    return;
                }
            }

            _log.Info($"determining userdata file fragments");
            // The fragment count is only logged; failing to read it produces a warning.
            try
            {
                var numFragments = FileFragmentUtils.GetNumberOfFileFragments(kiwiEmulatorConfig.UserdataFileSystem.Path);
                _log.Info($"# of file fragments for userdata: {numFragments}");
            }
            catch (Exception ex)
            {
                _log.Warn($"Exception occurring trying to access userdata file fragments: {ex}");
            }

            // we query the hardware info to determine how much memory to allocate to the
            // virtual machine
            _log.Info($"determining memory recommendation for emulator.");

            // Vulkan always asks for CustomModeMinimumRamAllocationMb. Other APIs use the flag
            // value, which GetMemoryRecommendationAsync still replaces with that minimum when the
            // page file is custom.
            int requiredGuestBootRamMb =
                GraphicsApiInUse == GraphicsApiType.Vulkan ?
                CustomModeMinimumRamAllocationMb :
                emulatorLifetimeFlags.Snapshot.Features.KiwiEmulatorFeature.RequiredGuestBootRamMb;

            // A fresh process scope for each launch; adopting it ties it to this instance until
            // teardown invalidates it.
            var kiwiEmulatorProcessScope = new KiwiEmulatorProcessScope();
            _kiwiEmulatorProcessScope = Adopt(kiwiEmulatorProcessScope);

            _log.Info($"starting to listen for LMKD connection.");
            // Created before the memory recommendation because the dynamic memory policy takes
            // this unit. It is not hosted by the process scope; it listens under the scope's
            // token.
            _lmkdCommUnit = new LmkdCommUnit(
                new NamedPipeService(),
                _recorderLogger,
                _kiwiEmulatorState.AsStateObservable,
                _systemSettingsModule.SessionGuid);

            _lmkdCommUnit.StartListening(kiwiEmulatorProcessScope.InvalidationToken);

            // Also builds _memoryPolicy, whose chunk size is read just below.
            var memoryRecommendation = await GetMemoryRecommendationAsync(
                emulatorLifetimeFlags,
                requiredGuestBootRamMb,
                kiwiEmulatorProcessScope.InvalidationToken);
            if (!memoryRecommendation.HasSufficientMemory())
            {
                _log.Warn($"unable to start emulator due to lack of available memory");
                HandleEmulatorStartError(
                    Stopping.Types.StoppingReason.InsufficientHostMemory,
                    currentEmulatorStartTaskSource);
                return;
            }

            // RamMb takes the recommended maximum and InitialRamMb the recommended value, so the
            // two can differ; the chunk size comes from the policy just built.
            kiwiEmulatorConfig.RamMb = memoryRecommendation.RecommendedMaxRamMb;
            kiwiEmulatorConfig.InitialRamMb = memoryRecommendation.RecommendedRamMb;
            kiwiEmulatorConfig.RamChunkSizeMb = _memoryPolicy.EmulatorRamChunkSizeMb;

            _log.Info($"starting to listen for PCS connection.");
            // PCS must be listening before its input and output ports are read into the arguments;
            // a listen failure ends the start with PcsCommCreationFailure.
            _pcsCommUnit = kiwiEmulatorProcessScope.HostUnit(
                new PcsCommUnit(
                    new NamedPipeService(),
                    _systemSettingsModule,
                    _phenotypeFlagsController,
                    _delayer));

            if (!_pcsCommUnit.PcsCommController.StartListening())
            {
                HandleEmulatorStartError(
                    Stopping.Types.StoppingReason.PcsCommCreationFailure,
                    currentEmulatorStartTaskSource);
                return;
            }

            _log.Info($"starting to listen for GPU control connection.");
            _gpuControlCommUnit = kiwiEmulatorProcessScope.HostUnit(
                    new GpuControlCommUnit(
                        new NamedPipeService(),
                        _systemSettingsModule.SessionGuid));

            _gpuControlCommUnit.Controller.StartListening();

            // ADB should be activated for all applicable runtimes and should be enabled as is needed
            _log.Info($"starting ADB connect.");
            _scopedController.AdbConnect();

            _log.Info($"ensuring BsTrace connection if needed");
            // A BsTrace failure clears the tracing configuration, and startup continues without
            // it.
            try
            {
                await _scopedController.BsTraceConnectAsync();
                kiwiEmulatorConfig.BsTraceConfiguration =
                    await _scopedController.GetBsTraceConfigurationAsync();
            }
            catch (Exception e)
            {
                kiwiEmulatorConfig.BsTraceConfiguration = null;
                _log.Error(
                    $"Failed to connect BsTrace while starting emulator: {e:full}.",
                    $"Tracing will be unavailable.");
            }

            _log.Info($"starting to listen for VM connection.");
            // The VM comm unit is not hosted by the process scope, and teardown only drops the
            // reference. Its pipe name goes into the arguments, and the window and audio units are
            // built on it.
            _kiwiVmCommUnit = new KiwiVmCommUnit(new NamedPipeService());
            _kiwiVmCommUnit.Controller.StartListening();

            _log.Info($"Setting up connection for SecureEnv.");
            // The SecureEnv pipe handle goes into the configuration here, before the argument
            // generator derives the handle settings from that configuration.
            _secureEnvCommUnit = kiwiEmulatorProcessScope.HostUnit(
                _secureEnvCommUnitFactory.Create());
            kiwiEmulatorConfig.SecureEnvPipeHandle = _secureEnvCommUnit.PipeHandle;

            // The key is fetched when it is enabled, or when a local backup exists even though it
            // is not enabled. The crash annotation records which of the two modes, or neither,
            // applies.
            bool enableSecureEnvKey = ShouldEnableSecureEnvKey(emulatorLifetimeFlags);
            BackupStatus secureEnvKeyBackupStatus = GetSecureEnvKeyBackupStatus();
            // A missing backup status counts as no local key.
            bool isSecureEnvKeyAvailable = secureEnvKeyBackupStatus?.IsBackedUpLocal ?? false;
            SetSecureEnvKeyAnnotation(enableSecureEnvKey, isSecureEnvKeyAvailable);

            byte[] secureEnvKey = null;
            try
            {
                if (enableSecureEnvKey || isSecureEnvKeyAvailable)
                {
                    secureEnvKey = await GetSecureEnvKeyAsync();
                }
                else
                {
                    _log.Info(
                        $"SecureEnvKey retrieval skipped: EnableSecureEnvKey={enableSecureEnvKey}, ",
                        $"IsSecureEnvKeyAvailable={isSecureEnvKeyAvailable}.");
                }
            }
            catch (Exception e)
            {
                // A key that cannot be loaded fails the start with SecureEnvKeyUnavailable. Unless
                // the data wipe dialog flag is on, the userdata and the key are wiped first.
                _log.Error($"Failed to load SecureEnvKey: {e:full}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.SecureEnvKeyLoadFailed,
                    (long)EncryptionKeyType.SecureEnvKey,
                    null);
                if (!IsDataWipeDialogEnabled())
                {
                    await WipeUserDataForKeyUnavailableAsync(secureEnvKeyBackupStatus);
                }
                HandleEmulatorStartError(
                    Stopping.Types.StoppingReason.SecureEnvKeyUnavailable,
                    currentEmulatorStartTaskSource);
                return;
            }

            // Connects SecureEnv with the enable decision and the key, which is null when
            // retrieval was skipped.
            await _scopedController.SecureEnvConnectAsync(enableSecureEnvKey, secureEnvKey);

            // The window and audio units depend on the VM unit, and audio also on PCS, so they are
            // built after both.
            _emulatorWindowUnit = kiwiEmulatorProcessScope.HostUnit(
                new EmulatorWindowUnit(_kiwiVmCommUnit));

            _audioControlUnit = kiwiEmulatorProcessScope.HostUnit(
                new AudioControlUnit(
                    _kiwiVmCommUnit,
                    _pcsCommUnit,
                    _eventSchedulerFactory,
                    Clock.Instance,
                    _delayer,
                    _recorderLogger,
                    null));

            // The tombstoned and file bridge units exist only when their flags are on; otherwise
            // their properties stay null.
            if (emulatorLifetimeFlags.Snapshot.Features.KiwiTombstonedFeature.EnableKiwiTombstoned)
            {
                _log.Info($"Setting up connection for KiwiTombstoned.");
                _kiwiTombstonedCommUnit = kiwiEmulatorProcessScope.HostUnit(
                new KiwiTombstonedCommUnit(
                    new NamedPipeService(),
                    _systemSettingsModule.SessionGuid));
            }

            if (emulatorLifetimeFlags.Snapshot.Features.KiwiEmulatorFeature.EnableNativeFileBridge)
            {
                _fileTransferCommService = kiwiEmulatorProcessScope.HostUnit(
                    new FileTransferCommService(
                        new NamedPipeService(),
                        _systemSettingsModule,
                        _delayer));

                // The file bridge connection starts once the controller is active and is not
                // awaited. It uses the host invalidation token, not the process scope token.
                _ = WhenActive(_fileTransferCommService.FileTransferCommController).AsyncCall((ctrl, _) =>
                    ctrl.ConnectAndStartReceivingAsync(HostInvalidationToken));
            }

            // Collects named variables for the command line. GetExpandedVariable,
            // GetExpandedValue, GenerateSnapshotShapeArgs, SpuHandleSettings and Generate read
            // these values later, so every SetVariable call must come before those calls.
            KiwiEmulatorArgumentGenerator kiwiEmulatorArgumentGenerator = new KiwiEmulatorArgumentGenerator()
                .SetVariable("adbEnabled", _scopedController.AdbEnabled ? "1" : "0")
                .SetVariable("adbProxyPort", _scopedController.AdbProxyPort)
                .SetVariable("adbNoAuth", kiwiEmulatorConfig.EnableDevmodeSideloading)
                .SetVariable("avdSerialNumber", kiwiEmulatorConfig.AvdSerialNumber)
                .SetVariable("emulatorSerialLogFile", kiwiEmulatorConfig.SerialLogFile)
                .SetVariable(
                    "logcatSerialEnabled", kiwiEmulatorConfig.LogcatSerialEnabled ? "1" : "0")
                .SetVariable("logcatSerialFilter", kiwiEmulatorConfig.LogcatSerialFilter)
                .SetVariable("localAppDataDir", _battlestarEnvironment.LocalAppDataDir);

            var pcsCommState = _pcsCommUnit.ObservablePcsCommState.GetCurrentState();
            kiwiEmulatorArgumentGenerator
                .SetVariable("pcsReceivePort", pcsCommState.InputPort)
                .SetVariable("pcsSendPort", pcsCommState.OutputPort)
                .SetVariable("refreshRate", kiwiEmulatorConfig.RefreshRate)
                .SetVariable("versionCode", _battlestarEnvironment.VersionCode)
                .SetVariable("releaseChannel", _battlestarEnvironment.ReleaseChannel.ToString())
                .SetVariable("recorderLogSource", _battlestarEnvironment.RecorderLogSource ?? 0)
                .SetVariable("productName", _battlestarEnvironment.ProductName)
                .SetVariable("servicePipeName", _kiwiVmCommUnit.PipeName)
                .SetVariable("metricsGroup",
                    _battlestarEnvironment.ReleaseChannel.GetMetricGroup());

            _log.Debug($"converting time zone");
            // The time zone lookup is awaited between the two groups of variables.
            string timeZone = await _timeZoneUtils.GetTimeZoneAsync();
            _log.Debug($"time zone conversion done, setting emulator arguments");

            kiwiEmulatorArgumentGenerator
                .SetVariable("emulatorTimezone", timeZone)
                .SetVariable("hwMultiplier", GetHardwareMultiplier())
                .SetVariable("enableHostIme", kiwiEmulatorConfig.EnableHostIme)
                .SetVariable("imePort", kiwiEmulatorConfig.EmulatorImePort ?? 0)
                .SetVariable("supportedGlesVersion", kiwiEmulatorConfig.GraphicsSetting.SupportedGlesVersion)
                .SetVariable("bootDevices", kiwiEmulatorConfig.BlockDevices.BootDevices)
                .SetVariable("partitionMap", kiwiEmulatorConfig.BlockDevices.PartitionMap)
                .SetVariable("guestDirtyExpireCentisecs", kiwiEmulatorConfig.GuestDirtyExpireCentisecs)
                .SetVariable("prefetchIoDepth", kiwiEmulatorConfig.PrefetchIoDepth)
                .SetVariable("prefetchMaxFds", kiwiEmulatorConfig.PrefetchMaxFds)
                .SetVariable("prefetchMode", kiwiEmulatorConfig.PrefetchMode.ToLower())
                .SetVariable("enableAsyncPersistWrites", true)
                .SetVariable("enableMinFreeKbytes", kiwiEmulatorConfig.EnableMinFreeKbytes ? "1" : "0")
                .SetVariable("standardMinFreeKbytes", kiwiEmulatorConfig.StandardMinFreeKbytes)
                .SetVariable("optimizedMinFreeKbytes", kiwiEmulatorConfig.OptimizedMinFreeKbytes)
                .SetVariable("enableMultiWindow", kiwiEmulatorConfig.EnableMultiWindow)
                .SetVariable("enableControlHintsOverlay", kiwiEmulatorConfig.EnableControlHintsOverlay)
                .SetVariable("enableContextDetection", kiwiEmulatorConfig.EnableContextDetection)
                .SetVariable("enableMglru", kiwiEmulatorConfig.EnableMglru)
                .SetVariable("enableImprovedAimSensitivity", kiwiEmulatorConfig.EnableImprovedAimSensitivity)
                .SetVariable("enableVirtualWheel", kiwiEmulatorConfig.EnableVirtualWheel)
                .SetVariable("improvedAimSensitivityBlockedPackages", kiwiEmulatorConfig.ImprovedAimSensitivityBlockedPackages)
                .SetVariable("enableProvidedControlsReplacement", kiwiEmulatorConfig.EnableProvidedControlsReplacement)
                .SetVariable("providedControlsReplacementPackageBlocklist", kiwiEmulatorConfig.ProvidedControlsReplacementPackageBlocklist)
                .SetVariable("useFallbackInputService", kiwiEmulatorConfig.UseFallbackInputService)
                .SetVariable("useDebugInputProvider", kiwiEmulatorConfig.UseDebugInputProvider)
                .SetVariable("enableAepForVulkan", kiwiEmulatorConfig.EnableAepForVulkan)
                .SetVariable("disableExtraSubmitFence", kiwiEmulatorConfig.DisableExtraSubmitFence)
                .SetVariable("enableKiwiTombstoned", kiwiEmulatorConfig.EnableKiwiTombstoned)
                .SetVariable("enableSharpeningFilter", kiwiEmulatorConfig.EnableSharpeningFilter)
                .SetVariable("enableCameraSystemAvailability", kiwiEmulatorConfig.EnableCameraSystemAvailability)
                .SetVariable("enableNativeFileBridge", kiwiEmulatorConfig.EnableNativeFileBridge)
                .SetVariable("enableExt4LazyItableAndJournalInit", kiwiEmulatorConfig.EnableExt4LazyItableAndJournalInit);

            // Vulkan uses the vulkan gralloc backend, and every other API uses minigbm.
            string grallocBackend = GraphicsApiInUse == GraphicsApiType.Vulkan
                ? "vulkan"
                : "minigbm";

            // The composition mode variable is set only when a mode was chosen: Host gives host,
            // and any other mode gives client.
            if (kiwiEmulatorConfig.CompositionMode != IKiwiEmulatorConfiguration.GraphicsComposition.Unspecified)
            {
                kiwiEmulatorArgumentGenerator.SetVariable("hostCompositionMode", 
                    kiwiEmulatorConfig.CompositionMode == IKiwiEmulatorConfiguration.GraphicsComposition.Host ? 
                    "host" : "client");
            }

            kiwiEmulatorArgumentGenerator.SetVariable("enableD3DPresent", kiwiEmulatorConfig.EnableD3DPresent);
            // With async present, the single-layer latch is turned off and the always-latch on;
            // otherwise neither variable is set.
            if (kiwiEmulatorConfig.GraphicsSetting.AsyncPresentSupported)
            {
                kiwiEmulatorArgumentGenerator.SetVariable("sfLatchSingleLayer", false);
                kiwiEmulatorArgumentGenerator.SetVariable("sfLatchAlways", true);
            }

            kiwiEmulatorArgumentGenerator.SetVariable("pcsEnableObbFix", kiwiEmulatorConfig.EnableObbFix);

            // The texture decompression settings come from the live flags controller rather than
            // from the launch snapshot.
            kiwiEmulatorArgumentGenerator
                .SetVariable("grallocBackend", grallocBackend)
                .SetVariable("etc2Decompression",
                    (int)kiwiEmulatorConfig.GraphicsSetting.Etc2Decompression(_phenotypeFlagsController.Flags))
                .SetVariable("astcDecompression",
                    (int)kiwiEmulatorConfig.GraphicsSetting.AstcDecompression(_phenotypeFlagsController.Flags))
                .SetVariable("enableAstcTranscoding",
                    kiwiEmulatorConfig.GraphicsSetting.NexusEnableAstcTranscoding(_phenotypeFlagsController.Flags));

            // These paths are captured after all variables are set; BackupEmulatorLogs, DoStop and
            // the exit handler read them.
            _emulatorSerialLogFile =
                kiwiEmulatorArgumentGenerator.GetExpandedVariable("emulatorSerialLogFile");
            _emulatorLogsDirectory = kiwiEmulatorArgumentGenerator.GetExpandedValue(kiwiEmulatorConfig.LogsDirectory);
            _emulatorMiscFile = kiwiEmulatorConfig.MiscFileSystem.Path;

            _log.Debug($"setting restore path for snapshot module");
            // Takes a snapshot matching this launch's shape, if the controller has one, and stores
            // its path; null means a normal boot. The result sets the crash annotation and the
            // snapshot status recorded at launch.
            kiwiEmulatorConfig.RestorePath = await _kiwiEmulatorSnapshotController.ConsumeSnapshotIfAvailableAsync(
                kiwiEmulatorArgumentGenerator.GenerateSnapshotShapeArgs(kiwiEmulatorConfig, false), GraphicsApiInUse == GraphicsApiType.Vulkan);
            bool willRestore = kiwiEmulatorConfig.RestorePath != null;
            _crashReporter.UpdateAnnotation(
                "kiwi_restored_snapshot", willRestore ? "true" : "false");

            // Set after the restore path and before Generate, which receives the configuration
            // holding both values.
            kiwiEmulatorConfig.SecureEnvPipeHandleArgs =
                kiwiEmulatorArgumentGenerator.SpuHandleSettings(kiwiEmulatorConfig);

            _log.Debug($"generating emulator arguments");
            string emulatorArguments = kiwiEmulatorArgumentGenerator
                .Generate(kiwiEmulatorConfig, false);

            _log.Debug($"creating logs directory");
            // A logs directory that cannot be created fails the start with NoLogsDirectory, since
            // BackupEmulatorLogs lists its files.
            try
            {
                Service.Util.LogDirectory.Create(
                    _emulatorLogsDirectory,
                    Service.Properties.Settings.Default.EnableLogCompression);
            }
            catch (Exception ex)
            {
                _log.Error($"could not create logs directory {_emulatorLogsDirectory}: {ex}");
                HandleEmulatorStartError(
                    Stopping.Types.StoppingReason.NoLogsDirectory,
                    currentEmulatorStartTaskSource);
                return;
            }

            // Back up the emulator logs
            _log.Info($"backing up emulator logs.");
            BackupEmulatorLogs(kiwiEmulatorConfig);

            // The launch happens last, under the state lock; userdata size monitoring starts after
            // it returns when its flag is on.
            LaunchEmulatorProcess(currentEmulatorStartTaskSource, emulatorArguments, kiwiEmulatorConfig);
            
            await StartUserdataSizeMonitoringAsync();
        }

        /// <summary>
        /// Builds the event details first, then marks userdata for deletion, deletes the key,
        /// starts userdata cleanup without awaiting it, and records the wipe event.
        /// </summary>
        private async Task WipeUserDataForKeyUnavailableAsync(BackupStatus secureEnvKeyBackupStatus)
        {
            var details = CreateRecordDetailsForSecureEnvKeyFailure(secureEnvKeyBackupStatus);

            await CleanUpUserDataAsync();
            _userDataModule.UserDataController.CleanUpAsync();

            _recorderLogger.LogInstantEvent(BattlestarEventCode.SecureEnvKeyUserdataWipe, details);
        }

        /// <summary>
        /// Starts from the guest disk details and adds the key backup status. With no backup
        /// status, the disk details alone are returned, and they may be null. Example: local true
        /// and remote false map to BackedUpLocalOnly, both true to BackedUpLocalRemote, and both
        /// false to NoKeyBackedUp.
        /// </summary>
        private RecordDetails CreateRecordDetailsForSecureEnvKeyFailure(BackupStatus secureEnvKeyBackupStatus)
        {
            var details = CreateRecordDetailsWithGuestDisk();

            if (secureEnvKeyBackupStatus == null)
            {
                return details;
            }

            if (details == null)
            {
                details = new RecordDetails();
            }

            SecureEnvKeyDetails.Types.BackupStatus backupStatus;
            if (secureEnvKeyBackupStatus.IsBackedUpLocal && secureEnvKeyBackupStatus.IsBackedUpRemote)
            {
                backupStatus = SecureEnvKeyDetails.Types.BackupStatus.BackedUpLocalRemote;
            }
            else if (secureEnvKeyBackupStatus.IsBackedUpLocal)
            {
                backupStatus = SecureEnvKeyDetails.Types.BackupStatus.BackedUpLocalOnly;
            }
            else if (secureEnvKeyBackupStatus.IsBackedUpRemote)
            {
                backupStatus = SecureEnvKeyDetails.Types.BackupStatus.BackedUpRemoteOnly;
            }
            else
            {
                backupStatus = SecureEnvKeyDetails.Types.BackupStatus.NoKeyBackedUp;
            }

            details.SecureEnvKeyDetails = new SecureEnvKeyDetails
            {
                BackupStatus = backupStatus
            };

            return details;
        }

        /// <summary>
        /// Waits until the keystore controller is active, fetches the key, records a loaded event
        /// and returns the bytes. Any failure reaches the caller, which fails the start.
        /// </summary>
        private async Task<byte[]> GetSecureEnvKeyAsync()
        {
            var secret = await WhenActive(_keystoreModule.Controller).AsyncReturn((c, ct) =>
                c.GetKeyAsync(EncryptionKeyType.SecureEnvKey, ct));

            // Log successful SecureEnvKey retrieval.
            _recorderLogger.LogInstantEventWithDescriptor(
                BattlestarEventCode.SecureEnvKeyLoaded,
                (long)EncryptionKeyType.SecureEnvKey,
                null);
            _log.Info($"SecureEnvKey loaded successfully.");
            return secret.KeyBytes;
        }

        /// <summary>
        /// The app config override enables the key outright. Otherwise the flag decides, except on
        /// dev builds, where the key stays disabled. isEngLocalClient is fixed at false, so only
        /// the dev check and the flag affect the result. Example: flag on and IsDev false give
        /// true; flag on and IsDev true give false.
        /// </summary>
        private bool ShouldEnableSecureEnvKey(
            BattlestarFlagsCheckout emulatorLifetimeFlags)
        {
            if (Google.Hpe.Service.Properties.EmulatorSettings.Default.ForceEnableSecureEnvKey)
            {
                _log.Debug($"SecureEnv key forced enabled through app config.");
                return true;
            }

            bool featureFlagEnabled = emulatorLifetimeFlags.
                Snapshot.Features.SecureEnvFeature.EnableSecureEnvKey;
            bool isEngLocalClient = false;
            bool isEngClientDev = _battlestarEnvironment.IsDev;
            bool defaultDecision = (!isEngLocalClient) && (!isEngClientDev) && featureFlagEnabled;

            _log.Info(
                $"SecureEnvKey flow default decision: {defaultDecision} ",
                $"(IsEngLocal: {isEngLocalClient}, IsDev: {isEngClientDev}, FeatureFlag: {featureFlagEnabled}).");

            return defaultDecision;
        }

        private void SetSecureEnvKeyAnnotation(
            bool enableSecureEnvKey,
            bool isSecureEnvKeyAvailable)
        {
            // Mode mapping: enabled gives encrypt_decrypt; not enabled but with a local backup
            // gives decrypt; neither gives disabled.
            _crashReporter.UpdateAnnotation(
                "secure_env_key_mode",
                enableSecureEnvKey ? "encrypt_decrypt" :
                isSecureEnvKeyAvailable ? "decrypt" : "disabled");
        }

        /// <summary>
        /// Reads the persisted keystore state and returns the backup status stored under the key
        /// type's numeric value, or null when none is stored.
        /// </summary>
        private BackupStatus GetSecureEnvKeyBackupStatus()
        {
            var state = _dataStore.Load<PersistentKeystoreModuleState>();
            return state.KeysBackupState.TryGetValue((int)EncryptionKeyType.SecureEnvKey, out var status) ? status : null;
        }

        /// <summary>
        /// Creates the process wrapper in a child job object and subscribes to its exit before
        /// starting it. The rest runs under the state lock. If a stop has already completed the
        /// start task, it tears down what startup built and returns without starting. Otherwise it
        /// closes the pre-launch timing, records the snapshot status, starts the process and moves
        /// Starting to Running, completing the start task with success in that same mutation.
        /// </summary>
        private void LaunchEmulatorProcess(
            TaskCompletionSource<EmulatorStartResult> currentEmulatorStartTaskSource,
            string emulatorArguments,
            IKiwiEmulatorConfiguration kiwiEmulatorConfig)
        {
            var jobObject = _jobObject.CreateChildObject();
            // Reset so an exit method from an earlier launch cannot reach this launch's stopped
            // args.
            _emulatorProcessExitMethod = EmulatorExitMethod.Unspecified;
            _emulatorProcessWrapper = new KiwiEmulatorProcessWrapper(
                    emulatorArguments,
                    kiwiEmulatorConfig,
                    _recorderLogger,
                    jobObject,
                    _kernel32NativeMethods,
                    _user32NativeMethods);

            _emulatorProcessWrapper.Exited += HandleEmulatorProcessExited;

            // The cancel check and the Running transition share the lock that
            // HandleEmulatorStartError takes, so a start failure cannot interleave with them.
            using (Lock.On(_kiwiEmulatorState.SyncRoot))
            {
                if (currentEmulatorStartTaskSource.Task.IsCompleted)
                {
                    _log.Info($"emulator has been stopped or is stopping so abort emulator start.");
                    var state = _kiwiEmulatorState.GetCurrentState();
                    // Teardown happens here only when the stop has already moved the state to
                    // Stopping or NotRunning.
                    if (state.IsNotRunning() || state.IsStopping())
                    {
                        _log.Info($"cleaning up any initialization already performed.");
                        TearDownKiwiEmulatorUnits();
                    }
                    return;
                }

                _kiwiEmulatorState.Mutate(state =>
                {
                    if (!state.IsStarting())
                    {
                        return false;
                    }

                    _durationTimer.SetDurationLength(
                        state.Starting.SessionInfo.PreLaunchTiming.TotalDuration);

                    return true;
                });

                // A restore path records the snapshot status as Pending; no path records Fallback,
                // a fresh boot.
                bool willRestore = !string.IsNullOrEmpty(kiwiEmulatorConfig.RestorePath);

                _recorderState.MergeGlobalState(new GlobalState.GlobalState
                {
                    VmSnapshotState = new VmSnapshotState
                    {
                        Status = willRestore ?
                            VmSnapshotState.Types.SnapshotStatus.Pending :
                            VmSnapshotState.Types.SnapshotStatus.Fallback
                    }
                });

                _log.Info($"starting the emulator process.");
                // A failed process start ends the launch with InitializationException;
                // EmulatorStarted is raised only after a successful start.
                if (!TryStart(_emulatorProcessWrapper))
                {
                    _log.Warn($"failed to start the emulator process.");
                    HandleEmulatorStartError(
                        Stopping.Types.StoppingReason.InitializationException,
                        currentEmulatorStartTaskSource);
                    return;
                }
                EmulatorStarted?.Invoke(this, new EmulatorStartedArgs(fromSnapshot: willRestore));

                _log.Info($"marking the emulator process as running.");
                // If the state has left Starting by now, the lambda returns false, the state stays
                // as it is and the start task is not completed here.
                _kiwiEmulatorState.Mutate(state =>
                {
                    if (!state.IsStarting())
                    {
                        return false;
                    }

                    state.DefaultRefreshRateHz = kiwiEmulatorConfig.DefaultRefreshRate;
                    var stackInfo = kiwiEmulatorConfig.GraphicsSetting.GraphicsStackSelectionInfo;
                    
                    state.Running = new Running
                    {
                        HealthStatus = HealthStatus.NotReady,
                        StartedTimestampMs =
                            DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        LaunchConfig = new LaunchConfiguration
                        {
                            GraphicsStack = stackInfo.GraphicsApiType.
                                ToLaunchConfigurationGraphicsStack(),
                            StackSelectReason = stackInfo.SelectionReason switch
                            {
                                RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.
                                    ApplyFeatureConfig => LaunchConfiguration.Types.
                                    GraphicsStackSelectReason.FlagConfig,
                                RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.
                                    ApplyYesMan => LaunchConfiguration.Types.GraphicsStackSelectReason.
                                    ForcedGraphicsApi,
                                RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.
                                    ApplyVulkanWorkarounds => LaunchConfiguration.Types.GraphicsStackSelectReason.
                                    Unknown,
                                RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.
                                    FallbackUnavailable => LaunchConfiguration.Types.GraphicsStackSelectReason.
                                    FallbackUnavailable,
                                RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.
                                    FallbackAfterVulkanCrash => LaunchConfiguration.Types.GraphicsStackSelectReason.
                                    ForcedFallback,
                                RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.
                                    FallbackAfterMaxRamChange => LaunchConfiguration.Types.GraphicsStackSelectReason.
                                    MaxRamChangeFallback,
                                _ => LaunchConfiguration.Types.GraphicsStackSelectReason.Unspecified
                            }
                        },
                        SessionInfo = state.Starting.SessionInfo,
                        RefreshRate = (int)kiwiEmulatorConfig.RefreshRate
                    };

                    // All three launch timing durations start from the same moment, just after the
                    // process start.
                    var duration = _durationTimer.CreateDuration();
                    state.Running.SessionInfo.LaunchTiming = new EmulatorLaunchTiming
                    {
                        TotalDuration = duration.Clone(),
                        KiwiVmConnectionDuration = duration.Clone(),
                        PcsConnectionDuration = duration.Clone()
                    };
                    // Copies the window unit's current state into the emulator state at launch.
                    state.WindowState = _emulatorWindowUnit.ObservableEmulatorWindowState.GetCurrentState();

                    currentEmulatorStartTaskSource.TrySetResult(new EmulatorStartResult { Success = new EmulatorStartResult.Types.Success() });
                    return true;
                });
            }
        }
        private void HandleEmulatorProcessExited(object sender, ProcessWrapper.ExitInfoArgs args)
        {
            // Not awaiting, will fire and forget
            HandleEmulatorProcessExitedAsync(args);
        }

        /// <summary>
        /// Starts a disk usage monitor for the userdata image when its flag is on, and stores it so
        /// teardown can dispose it. Creation errors are only logged, and a false Start only skips
        /// the debug log.
        /// </summary>
        private async Task StartUserdataSizeMonitoringAsync()
        {
            if (_phenotypeFlagsController.Flags.SystemUtilizationMonitorFeature.EnableUserdataMonitor)
            {
                try
                {
                    _diskUsageMonitor = await _scopedController.GetDiskUsageMonitorAsync(DiskArtifactType.UserData, _userDataModule.ObservableUserDataModuleState.GetCurrentState().UserdataImgPath).ConfigureAwait(false);
                    if (_diskUsageMonitor.Start())
                    {
                        _log.Debug($"DiskUsageMonitor started successfully");
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn($"Error creating disk usage monitor: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reads the misc file and records the exit. It builds the stopped args from the state as
        /// it was before any stop below. A state still Running means no StopAsync had begun, so it
        /// stops now with NormalExit, or with DataWipeRequested when the misc contents contain
        /// wipe. EmulatorStopped is raised afterwards, and only then is the wrapper dropped.
        /// </summary>
        private async Task HandleEmulatorProcessExitedAsync(ProcessWrapper.ExitInfoArgs args)
        {
            var emulatorExitFilePath = _emulatorMiscFile;
            var emulatorExitFileContents = "";

            try
            {
                if (File.Exists(emulatorExitFilePath))
                {
                    // NUL characters at both ends are stripped first, then whitespace. Example: a
                    // file holding wipe followed by NUL padding reads as wipe.
                    emulatorExitFileContents = FileUtil.ReadAllTextWithoutLocking(emulatorExitFilePath).Trim('\0').Trim();
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"unable to check misc image contents due to {ex}");
            }

            var recordDetails = CreateRecordDetailsWithGuestDisk();

            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.EmulatorProcessExited,
                args.UpTime,
                recordDetails);

            var currentState = _kiwiEmulatorState.GetCurrentState();
            var stoppedArgs = GetEmulatorStoppedArgs(args, emulatorExitFileContents, currentState);

            // Only stop if this wasn't already known and we would not be stopping otherwise
            if (currentState.IsRunning())
            {
                var stop = Stopping.Types.StoppingReason.NormalExit;

                // A zero exit code while Running is logged as unexpected but otherwise handled
                // like any other code.
                if (args.ExitCode == 0)
                {
                    _log.Warn($"Unexpected emulator exit with exit code 0");
                }

                if (!string.IsNullOrEmpty(emulatorExitFileContents) && emulatorExitFileContents.Contains("wipe"))
                {
                    _log.Warn($"Android requesting data wipe: [{emulatorExitFileContents}]");

                    stop = Stopping.Types.StoppingReason.DataWipeRequested;
                    // The stopped args were built before StopAsync, so their reason is overwritten
                    // here to match.
                    stoppedArgs.StoppingReason = (int)stop;
                }

                await StopAsync(stop, args.ExitCode);
            }

            EmulatorStopped?.Invoke(this, stoppedArgs);

            _emulatorProcessWrapper = null;
        }

        /// <summary>
        /// The exit method comes from the wrapper, falling back to the one DoStop recorded. Health
        /// status is the Stopping state's last known value, else the Running status, else -1, and a
        /// value of 999 is also reported as -1. The stopping reason is the Stopping reason while
        /// stopping, otherwise NormalExit.
        /// </summary>
        private EmulatorStoppedArgs GetEmulatorStoppedArgs(
            ProcessWrapper.ExitInfoArgs args,
            string miscImgContents, KiwiEmulatorState currentState)
        {
            var exitMethod = _emulatorProcessWrapper?.ExitMethod ?? EmulatorExitMethod.Unspecified;
            if (exitMethod == EmulatorExitMethod.Unspecified)
            {
                exitMethod = _emulatorProcessExitMethod;
            }

            int healthStatus = (int?)currentState.Stopping?.LastKnownHealthStatus ??
                     (int?)currentState.Running?.HealthStatus ?? -1;

            if (healthStatus == 999)
            {
                healthStatus = -1;
            }

            return new EmulatorStoppedArgs()
            {
                ExitCode = args.ExitCode,
                ExitMethod = exitMethod,
                HealthStatus = healthStatus,
                MiscImgContents = miscImgContents,
                ShuttingDown = currentState.IsStopping(),
                StoppingReason = currentState.IsStopping() ?
                    (int)currentState.Stopping.StoppingReason : (int)Stopping.Types.StoppingReason.NormalExit,
                UpTime = (ulong)args.UpTime,
                HasGfxstreamInitialized = currentState.KiwiVmState?.GpuDevice != null,
                HasPcsConnected = currentState.PcsState != null
            };
        }

        /// <summary>
        /// Starts hardware and software detail collection together, then logs one event holding
        /// both results.
        /// </summary>
        private async Task LogStartupDetailsAsync()
        {
            var hwDetailsTask = HardwareDetailsRetriever.GetHardwareDetailsAsync(_hardwareInfoModule);

#pragma warning disable 618
            var vulkanDetailsTask =
                    SoftwareDetailsRetriever.GetSoftwareDetailsAsync(
                        _vulkanLayerInfo as VulkanLayerInfo);
#pragma warning restore 618

            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.CollectedEmulatorHardwareInfo,
                new RecordDetails
                {
                    HwDetails = await hwDetailsTask,
                    VulkanDetails = await vulkanDetailsTask,
                });
        }

        /// <summary>
        /// Times userdata preparation. It chooses the guest disk layout from flags, app overrides
        /// and host free space (0 when no preparation details exist), prepares the image at that
        /// size, then waits without cancellation until the module stops reporting preparation in
        /// progress. Timing is recorded only while the state is still Starting.
        /// </summary>
        private async Task PrepareUserDataAsync()
        {
            _kiwiEmulatorState.Mutate(state =>
            {
                if (!state.IsStarting())
                {
                    return false;
                }

                state.Starting.SessionInfo.PreLaunchTiming.UserdataPreparationDuration =
                    _durationTimer.CreateDuration();

                return true;
            });

            // Example: with no preparation details, the layout is chosen as if the host had 0 free
            // bytes.
            var diskSizeAvailableBytes = _kiwiEmulatorModule.GetUserDataPreparationDetails()?.HostFreeSpaceBytes ?? 0;
            _diskConfig = GuestDiskConfigCreator.Create(
                _phenotypeFlagsController.Flags.GuestFilesystemManagementFeature,
                Service.Properties.EmulatorSettings.Default.UserDataSizeOverrideGb,
                Service.Properties.EmulatorSettings.Default.UserDataFormatOverride,
                diskSizeAvailableBytes);
            
            _isUserDataNewlyCreated = await _userDataModule.UserDataController
                .PrepareAsync(
                    _diskConfig.UserDataPartitionSizeBytes);
            await _userDataModule.ObservableUserDataModuleState.WaitUntil(
                userDataModuleState => null == userDataModuleState.PreparingUserData,
                CancellationToken.None);

            _kiwiEmulatorState.Mutate(state =>
            {
                if (!state.IsStarting())
                {
                    return false;
                }

                _durationTimer.SetDurationLength(state.Starting.SessionInfo.PreLaunchTiming.UserdataPreparationDuration);

                return true;
            });
        }
        
        /// <summary>
        /// Records either the sync result with its elapsed milliseconds or a timeout event with the
        /// elapsed time; a timeout does not fail the start.
        /// </summary>
        private async Task PhenotypeFlagsInitialSyncAttemptAsync()
        {
            using (var initialSyncWaitTimeout = new CancellationTokenSource())
            {
                initialSyncWaitTimeout.CancelAfter(
                    _phenotypeModule.DefaultInitialSyncTimeout);

                // The token provided by our library user only cancels on service
                // shutdown. We want the initial sync to time out early during
                // emulator startup, without indicating to the library user that we
                // are giving up on the initial sync attempt.
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    var result = await _phenotypeModule
                        .BestEffortWaitForInitialSyncAsync(initialSyncWaitTimeout.Token);

                    stopwatch.Stop();
                    _log.Info(
                        $"initial Phenotype flags sync outcome: {result}.");
                    _recorderLogger.LogInstantEventWithDescriptorAndMetric(
                        BattlestarEventCode.PhenotypeInitialSync,
                        (long)result,
                        stopwatch.ElapsedMilliseconds);
                }
                catch (OperationCanceledException)
                {
                    stopwatch.Stop();
                    _log.Info(
                        $"timed out waiting for initial Phenotype flags sync attempt.");
                    _recorderLogger.LogInstantEventWithMetric(
                        BattlestarEventCode.PhenotypeInitialSyncTimeout,
                        stopwatch.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Times configuration creation. Any failure is logged and rethrown, and DoStartAsync then
        /// reports it as InitializationException.
        /// </summary>
        private async Task<IKiwiEmulatorConfiguration> InitializeConfigurationAsync(
            BattlestarFlagsCheckout emulatorLifetimeFlags,
            GuestFilesystemType preferredFilesystemType,
            IEmulatorFeaturePolicy emulatorFeaturePolicy,
            bool forcePtiDisabled,
            bool enableDetailedFaultLogging)
        {
            try 
            {
                _kiwiEmulatorState.Mutate(state =>
                {
                    if (!state.IsStarting())
                    {
                        return false;
                    }

                    state.Starting.SessionInfo.PreLaunchTiming.ConfigurationDuration =
                        _durationTimer.CreateDuration();

                    return true;
                });

                var kiwiEmulatorConfig = await KiwiEmulatorConfiguration.CreateAndInitializeAsync(
                    _systemSettingsModule,
                    _hardwareProvider,
                    _userDataModule,
                    preferredFilesystemType,
                    _runtimeSettingsModule,
                    _systemCompatibilityModule,
                    _crashReporter,
                    _graphicsSettingsAdapter,
                    _logDirectory,
                    _multiWindowFlags,
                    experimentFlagSnapshot: emulatorLifetimeFlags.Snapshot,
                    emulatorFeaturePolicy: emulatorFeaturePolicy,
                    emulatorBlockDeviceAdapter: _emulatorBlockDeviceAdapter,
                    battlestarEnvironment: _battlestarEnvironment,
                    nexusOdmModule: _nexusOdmModule,
                    forcePtiDisabled: forcePtiDisabled,
                    enableDetailedFaultLogging: enableDetailedFaultLogging,
                    recorderState: _recorderState);

                _kiwiEmulatorState.Mutate(state =>
                {
                    if (!state.IsStarting())
                    {
                        return false;
                    }

                    _durationTimer.SetDurationLength(state.Starting.SessionInfo.PreLaunchTiming.ConfigurationDuration);

                    return true;
                });

                return kiwiEmulatorConfig;
            }
            catch(Exception ex)
            {
                _log.Warn($"unexpected exception when creating KiwiEmulatorConfiguration: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Refreshes the page file state, builds the memory config and policy, and logs the
        /// recommendation. With a custom page file, the boot RAM becomes
        /// CustomModeMinimumRamAllocationMb whatever was requested. Example: a request of 2048 MB
        /// becomes 3072 with a custom page file and stays 2048 with an automatic one.
        /// </summary>
        private async Task<MemoryRecommendation> GetMemoryRecommendationAsync(
            BattlestarFlagsCheckout emulatorLifetimeFlags,
            int requiredGuestBootRamMb,
            CancellationToken kiwiProcessInvalidationToken)
        {
            _kiwiEmulatorState.Mutate(state =>
            {
                if (!state.IsStarting())
                {
                    return false;
                }

                state.Starting.SessionInfo.PreLaunchTiming.MemoryPolicyDuration =
                    _durationTimer.CreateDuration();

                return true;
            });

            // The earlier emulator startup stages may take longer than our poll interval,
            // so our readings may be stale.
            var hardwareInfo = await _hardwareInfoModule.GetPageFileStateAsync(
                kiwiProcessInvalidationToken);

            int adjustedGuestBootRamMb = hardwareInfo.IsAutomaticManagedPageFile ?
                    requiredGuestBootRamMb : CustomModeMinimumRamAllocationMb;

            // Reads the maximum memory from _kiwiEmulatorConfig, which DoStartInternalAsync
            // assigns before calling this.
            var memoryConfig = KiwiEmulatorMemoryConfigCreator.Create(
                    emulatorLifetimeFlags.Snapshot.Features.KiwiEmulatorFeature,
                    !hardwareInfo.IsAutomaticManagedPageFile,
                    adjustedGuestBootRamMb,
                    _kiwiEmulatorConfig.MaxmemoryInMb,
                    _hypervisorController.EnabledHypervisorType == HypervisorType.WindowsHypervisorPlatform);

            // Under WHPX with flex memory forced off, dynamic management is switched off for this
            // launch and every later launch of this instance, since nothing sets the field back.
            if (_hypervisorController.EnabledHypervisorType == HypervisorType.WindowsHypervisorPlatform
                && _kiwiEmulatorState.GetCurrentState().ForceFlexMemoryDisabled)
            {
                _log.Info($"Fallback enabled: flex mem forced off.");
                _dynamicMemoryManagementEnabled = false;
            }

            // The dynamic policy takes the LMKD unit and the process scope token, so its lifetime
            // follows this launch.
            _memoryPolicy = _dynamicMemoryManagementEnabled
                ? new DynamicKiwiEmulatorMemoryPolicy(
                    _hardwareProvider,
                    _lmkdCommUnit,
                    _kiwiEmulatorState.AsStateObservable,
                    _recorderLogger,
                    memoryConfig,
                    kiwiProcessInvalidationToken) :
                    new StaticKiwiEmulatorMemoryPolicy(_hardwareProvider, memoryConfig);

            var memoryRecommendation = _memoryPolicy.GetMemoryRecommendation();
            LogMemoryAllocation(memoryRecommendation);

            _kiwiEmulatorState.Mutate(state =>
            {
                if (!state.IsStarting())
                {
                    return false;
                }

                _durationTimer.SetDurationLength(state
                    .Starting.SessionInfo.PreLaunchTiming.MemoryPolicyDuration);

                return true;
            });

            return memoryRecommendation;
        }

        /// <summary>
        /// Times log cleanup. It backs up large logs, deletes the GPU crash dump and the removed
        /// log names, and backs up any other large file in the logs directory that is not already a
        /// backup. It needs this launch's _emulatorSerialLogFile and _emulatorLogsDirectory, and
        /// the directory must exist.
        /// </summary>
        private void BackupEmulatorLogs(IKiwiEmulatorConfiguration configuration)
        {
            _kiwiEmulatorState.Mutate(state =>
            {
                if (!state.IsStarting())
                {
                    return false;
                }

                state.Starting.SessionInfo.PreLaunchTiming.LogCleanupDuration =
                    _durationTimer.CreateDuration();

                return true;
            });

            if (configuration == null)
            {
                _log.Warn($"Skipping emulator log backup: configuration is null.");
                return;
            }

            var vulkanLogInfo = new FileInfo(configuration.GraphicsSetting.VulkanMemoryLogFilePath);
            // Example: a Vulkan memory log of 6000 bytes is backed up, and one of 5000 bytes is
            // kept as it is.
            if (vulkanLogInfo.Exists && vulkanLogInfo.Length > MemoryLogBackupThreshold)
            {
                LogUtil.BackUpLogFile(configuration.GraphicsSetting.VulkanMemoryLogFilePath);
            }

            LogUtil.DeleteIfPresent(configuration.GraphicsSetting.GpuCrashDumpFilePath);

            LogUtil.BackUpLogFileIfLarge(_emulatorSerialLogFile, SerialLogFileCheckSuffix);
            LogUtil.BackUpLogFileIfLarge(configuration.LogFile);
            LogUtil.BackUpLogFileIfLarge(configuration.KernelLogFile);
            LogUtil.BackUpLogFileIfLarge(configuration.EmulatorStderrLogFilePath);
            LogUtil.BackUpLogFileIfLarge(configuration.EmulatorStdoutLogFilePath);

            // delete the log files from a prior version that we no longer produce
            foreach (var file in Directory.GetFiles(_emulatorLogsDirectory))
            {
                // Removed log names are deleted and then skipped.
                if (_emulatorRemovedLogs.Contains(Path.GetFileName(file)))
                {
                    LogUtil.DeleteIfPresent(file);
                    continue;
                }
                
                // We don't back up ones that have already been backed up
                if (!file.Contains("-bkup-"))
                {
                    LogUtil.BackUpLogFileIfLarge(Path.Combine(_emulatorLogsDirectory, file));
                }
            }

            _kiwiEmulatorState.Mutate(state =>
            {
                if (!state.IsStarting())
                {
                    return false;
                }

                _durationTimer.SetDurationLength(state.Starting.SessionInfo.PreLaunchTiming.LogCleanupDuration);

                return true;
            });
        }

        /// <summary>
        /// Maps the userdata error type to a stop reason and dialog text. Disk space uses the
        /// out-of-disk strings; sparse file errors and all other errors use the generic text with
        /// their own error code. The start fails first, and the dialog is then shown without
        /// waiting, only when a dialog service was supplied.
        /// </summary>
        private void HandleUserDataError(TaskCompletionSource<EmulatorStartResult> currentEmulatorStartTaskSource)
        {
            (Stopping.Types.StoppingReason reason, string header, string body)
                stopReasonAndErrorDialogMessaging = _userDataModule.ObservableUserDataModuleState
                    .GetCurrentState().UserDataError.ErrorType switch
                    {
                        UserDataError.Types.ErrorType.DiskSpace =>
                        (
                            Stopping.Types.StoppingReason.UserdataDiskError,
                            Resources.StringResources
                            .OutOfDiskCriticalTitle_v2025,
                            Resources.StringResources
                            .OutOfDiskCriticalText
                        ),
                        UserDataError.Types.ErrorType.FileSparse =>
                        (
                            Stopping.Types.StoppingReason.UserdataSparseFileError,
                            Resources.StringResources
                            .GenericErrorWithErrorCodeTitle,
                            Resources.StringResources
                                .GenericErrorWithErrorCodeDialogText_v2025
                                .Replace("{ERROR_CODE}",
                                    ErrorCodes.FailedToMarkFileAsSparse.Value)
                        ),
                        _ =>
                        (
                            Stopping.Types.StoppingReason.UserdataPreparationError,
                            Resources.StringResources
                                .GenericErrorWithErrorCodeTitle,
                            Resources.StringResources
                                .GenericErrorWithErrorCodeDialogText_v2025
                                .Replace("{ERROR_CODE}",
                                    ErrorCodes.UnableToPrepareUserData.Value)
                        ),
                    };

            var reason = stopReasonAndErrorDialogMessaging.reason;
            var header = stopReasonAndErrorDialogMessaging.header;
            var body = stopReasonAndErrorDialogMessaging.body;

            _log.Warn($"could not prepare user data successfully ({reason}) so aborting emulator start.");
            HandleEmulatorStartError(reason, currentEmulatorStartTaskSource);

            _dialogService?.ShowThemedDialogAsync(
                new DialogModel
                {
                    Header = header,
                    Body = body,
                    PrimaryAction = Resources.StringResources.GenericYesButtonText
                },
                CancellationToken.None);
        }

        /// <summary>
        /// Under the state lock, a Starting state goes through Stopping with a BadLaunch session
        /// and an EmulatorLaunched event carrying the reason. NotRunning is then written whichever
        /// state was found. Afterwards the units are torn down, the graphics API is reset, and the
        /// start task completes with the failure unless it has already completed.
        /// </summary>
        private void HandleEmulatorStartError(
            Stopping.Types.StoppingReason reason,
            TaskCompletionSource<EmulatorStartResult> currentEmulatorStartTaskSource)
        {
            using (Lock.On(_kiwiEmulatorState.SyncRoot))
            {
                // we need to transition through to stopping
                if (_kiwiEmulatorState.GetCurrentState().IsStarting())
                {
                    _kiwiEmulatorState.Mutate(
                        emulatorState =>
                        {
                            emulatorState.Stopping = new Stopping
                            {
                                StoppingReason = reason,
                                SessionInfo = new EmulatorSessionInfo(emulatorState.Starting.SessionInfo)
                                {
                                    Result = EmulatorSessionInfo.Types.EmulatorLaunchResult.BadLaunch,
                                    StoppingReason = reason,
                                }
                            };

                            // Closes the total launch duration before it is logged.
                            _durationTimer.SetDurationLength(emulatorState.Stopping.SessionInfo.TotalLaunchDuration);

                            _recorderLogger.LogInstantEventWithMetric(
                                BattlestarEventCode.EmulatorLaunched,
                                emulatorState.Stopping.SessionInfo.TotalLaunchDuration.LengthMs,
                                new RecordDetails
                                {
                                    EmulatorLaunchDetails = emulatorState.Stopping.SessionInfo.ConvertToEmulatorLaunchDetails(),
                                    EmulatorExitDetails = new EmulatorExitDetails
                                    {
                                        HasPcsConnected = false,
                                        HasGfxstreamInitialized = false,
                                        StoppingReason = (int)emulatorState.Stopping.StoppingReason,
                                    },
                                    GuestDiskDetails = _kiwiEmulatorModule.GetGuestDiskDetails(),
                                });

                            return true;
                        });
                }
                else
                {
                    _log.Info(
                        $"emulator already marked as stopping so ignoring start failure: {reason}.");
                }

                _kiwiEmulatorState.Mutate(emulatorState =>
                {
                    emulatorState.NotRunning = new NotRunning();
                    return true;
                });
            }

            TearDownKiwiEmulatorUnits();
            GraphicsApiInUse = GraphicsApiType.Unspecified;
            currentEmulatorStartTaskSource.TrySetResult(
                new EmulatorStartResult
                {
                    Failure = new EmulatorStartResult.Types.Failure { Reason = reason },
                });

            // reset current operation so that the emulator can be used again
            Interlocked.CompareExchange(
                ref _currentEmulatorStartTaskSource,
                null,
                currentEmulatorStartTaskSource);
        }

        /// <summary>
        /// Can run repeatedly. The scope, flags and configuration are swapped to null before use,
        /// so only the first call invalidates, checks in or disposes them; ADB disconnect and
        /// annotation removal happen on each call. Callers include start failure, an aborted
        /// launch, DoStop and Dispose.
        /// </summary>
        private void TearDownKiwiEmulatorUnits()
        {
            _log.Info($"starting emulator tear down.");
            
            // The KiwiEmulatorProcessWrapper must be torn down last, i.e. after we know it
            // is not still depended on for reporting its exit status. This is why we set it
            // to null in the HandleEmulatorProcessExited task.
            
            var kiwiEmulatorProcessScope = Interlocked.Exchange(ref _kiwiEmulatorProcessScope, null);
            // Invalidating the scope ends what it hosts for this launch, along with its token,
            // which the LMKD listener and the dynamic memory policy received.
            kiwiEmulatorProcessScope?.Invalidate<KiwiEmulatorProcessTeardownReason>();
            
            // References are dropped so the public unit properties return null between launches.
            _audioControlUnit = null;
            _gpuControlCommUnit = null;
            _pcsCommUnit = null;
            _lmkdCommUnit = null;
            _kiwiTombstonedCommUnit = null;
            _kiwiVmCommUnit = null;
            _emulatorWindowUnit = null;
            _secureEnvCommUnit = null;

            _log.Info($"disconnecting ADB.");
            _scopedController.AdbDisconnect();
            
            TryDispose(ref _diskUsageMonitor, "disk usage monitor");

            _log.Info($"checking in emulator lifetime flags.");
            Interlocked.Exchange(ref _emulatorLifetimeFlags, null)?.CheckIn();

            _log.Info($"disposing kiwi emulator configuration.");
            Interlocked.Exchange(ref _kiwiEmulatorConfig, null)?.Dispose();
            
            _log.Info($"emulator tear down complete.");
            _crashReporter.RemoveAnnotation(KiwiSessionAnnotationKey);
        }

        /// <summary>
        /// Swaps the field to null first, so a second call finds nothing to dispose; dispose errors
        /// are logged, not thrown.
        /// </summary>
        private void TryDispose<T>(ref T disposable, string name) where T : class, IDisposable
        {
            try
            {
                _log.Info($"tearing down {name}.");
                Interlocked.Exchange(ref disposable, null)?.Dispose();
            }
            catch (Exception e)
            {
                _log.Error(
                    $"unable to dispose {name} due to: {e:full}");
            }
        }

        /// <summary>
        /// Marks the userdata partition image for deletion from disk and deletes
        /// the SecureEnv key.
        /// </summary>
        /// <param name="accessTokenProvider">
        /// Passed on to the key deletion. Defaults to null.
        /// </param>
        public async Task CleanUpUserDataAsync(IAccessTokenProvider accessTokenProvider = null)
        {
            // Marking comes before the key deletion, which waits for the keystore controller to be
            // active.
            _userDataModule.UserDataController.MarkForDeletion();
            await WhenActive(_keystoreModule.Controller).AsyncCall(
                (c, _) => c.DeleteKeyAsync(EncryptionKeyType.SecureEnvKey, accessTokenProvider));
        }

        /// <summary>
        /// Every stop goes through one mutation. A NotRunning state returns at once, and an
        /// existing Stopping may only be switched to a data wipe reason. Otherwise the state
        /// becomes Stopping, the session result is logged, any pending start task fails with the
        /// same reason, and a new stop task source is published. The slow part runs in the
        /// background, and callers that start or join a stop await the shared task. Returns false
        /// when nothing was running and no stop was in flight.
        /// </summary>
        public async Task<bool> StopAsync(Stopping.Types.StoppingReason stoppingReason, int exitCode = 0)
        {
            TaskCompletionSource<bool> currentEmulatorStopTaskSource = null;
            bool continueStopping = false;
            bool emulatorWasRunning = false;
            // A wipe is required for DataWipeRequested or ForcedDataWipeRequested only while the
            // wipe dialog flag is off. Example: DataWipeRequested with the dialog enabled stops
            // without wiping.
            bool requiresDataWipe = stoppingReason is
                Stopping.Types.StoppingReason.DataWipeRequested or
                Stopping.Types.StoppingReason.ForcedDataWipeRequested &&
                !IsDataWipeDialogEnabled();
            
            // Clean up userdata before emulator shutdown.
            if (requiresDataWipe)
            {
                // Userdata is cleaned before the state is examined, even if the emulator turns out
                // not to be running.
                await CleanUpUserDataAsync();
            }

            _kiwiEmulatorState.Mutate(state =>
            {
                currentEmulatorStopTaskSource = _currentEmulatorStopTaskSource;
                emulatorWasRunning = state.IsRunning();
                if (state.IsNotRunning())
                {
                    return false;
                }

                // If the emulator is already stopping, only update the reason when a
                // data wipe is now required.
                if (state.IsStopping())
                {
                    // Example: a stop under way for NormalExit that then receives
                    // DataWipeRequested takes the new reason and exit code. The caller still waits
                    // on the existing stop task, and no second stop starts.
                    if (requiresDataWipe && state.Stopping.StoppingReason != stoppingReason)
                    {
                        state.Stopping.StoppingReason = stoppingReason;
                        state.Stopping.ExitCode = exitCode;
                        return true;
                    }
                    return false;
                }

                state.Stopping = new Stopping
                {
                    StoppingReason = stoppingReason,
                    ExitCode = exitCode,
                    LastKnownHealthStatus = state.Running?.HealthStatus ?? HealthStatus.Unknown,
                    SessionInfo = state.Starting?.SessionInfo ?? state.Running?.SessionInfo,
                };

                // When the session result is still Unknown it is decided here: unhealthy reasons
                // count as a bad launch logged as EmulatorLaunched, and other reasons as an
                // abnormal exit logged as EmulatorExited.
                if (state.Stopping.SessionInfo?.Result == EmulatorSessionInfo.Types.EmulatorLaunchResult.Unknown)
                {
                    state.Stopping.SessionInfo.StoppingReason = stoppingReason;
                    _durationTimer.SetDurationLength(state.Stopping.SessionInfo.TotalLaunchDuration);
                    state.Stopping.SessionInfo.Result = stoppingReason.IsUnhealthyStoppingReason() ?
                        EmulatorSessionInfo.Types.EmulatorLaunchResult.BadLaunch :
                        EmulatorSessionInfo.Types.EmulatorLaunchResult.AbnormalExit;

                    _recorderLogger.LogInstantEventWithMetric(
                        stoppingReason.IsUnhealthyStoppingReason() ?
                            BattlestarEventCode.EmulatorLaunched :
                            BattlestarEventCode.EmulatorExited,
                        state.Stopping.SessionInfo.TotalLaunchDuration.LengthMs, new RecordDetails
                        {
                            EmulatorLaunchDetails = state.Stopping.SessionInfo.ConvertToEmulatorLaunchDetails(),
                            EmulatorExitDetails = new EmulatorExitDetails
                            {
                                HasPcsConnected = state.PcsState != null,
                                HasGfxstreamInitialized = state.KiwiVmState?.GpuDevice != null,
                                ShuttingDown = true,
                                StoppingReason = (int)state.Stopping.StoppingReason,
                                HealthStatus = (int)state.Stopping.LastKnownHealthStatus,
                                ExitCode = exitCode,
                                GuestKernelPanicDetected = state.GuestKernelPanicDetected
                            },
                            GuestDiskDetails = _kiwiEmulatorModule.GetGuestDiskDetails(),
                        });
                }

                // reset current operation so that the emulator can be used again
                Interlocked.Exchange(ref _currentEmulatorStartTaskSource, null)?.TrySetResult(
                    new EmulatorStartResult
                    {
                        Failure = new EmulatorStartResult.Types.Failure
                        {
                            Reason = stoppingReason,
                        },
                    });

                // Wipe requests mark userdata for deletion inside the mutation and log which side
                // asked for the wipe; with the dialog flag on, nothing is marked here.
                if (stoppingReason == Stopping.Types.StoppingReason.DataWipeRequested &&
                    !IsDataWipeDialogEnabled())
                {
                    LogAndroidRequestedUserdataWipe();
                    _userDataModule.UserDataController.MarkForDeletion();
                }
                else if (stoppingReason == Stopping.Types.StoppingReason.ForcedDataWipeRequested &&
                    !IsDataWipeDialogEnabled())
                {
                    var details = CreateRecordDetailsWithGuestDisk();

                    _recorderLogger.LogInstantEvent(
                        BattlestarEventCode.GuestForcedUserdataWipeRequested,
                        details);
                    _userDataModule.UserDataController.MarkForDeletion();
                }

                continueStopping = true;
                currentEmulatorStopTaskSource = new TaskCompletionSource<bool>();
                _currentEmulatorStopTaskSource = currentEmulatorStopTaskSource;

                return true;
            });

            // Another caller owns the stop: await its task, or return false when there is none.
            if (!continueStopping)
            {
                return currentEmulatorStopTaskSource != null && await currentEmulatorStopTaskSource.Task;
            }

            // Gives the guest up to _gracefulAcpiShutdownPossibleTimeout to report ACPI available,
            // then stops whether or not it did. It starts userdata cleanup, and the finally block
            // completes and clears the stop task even if DoStop throws.
            async Task ContinueStoppingAsync()
            {
                _log.Info(
                    $"ACPI shutdown availability before waiting:",
                    $"{_kiwiEmulatorState.GetCurrentState().GuestAcpi}");
                try
                {
                    await _kiwiEmulatorState.WaitUntil(
                        state => state.GuestAcpi == KiwiEmulatorState.Types.ConnectionStatus.Available,
                        _gracefulAcpiShutdownPossibleTimeout);
                }
                catch (OperationCanceledException)
                {
                    // Ignore and destroy the VM immediately
                }
                _log.Info(
                    $"ACPI shutdown availability after waiting:",
                    $"{_kiwiEmulatorState.GetCurrentState().GuestAcpi}");
                
                try
                {
                    DoStop(emulatorWasRunning);

                    _userDataModule.UserDataController.CleanUpAsync();
                }
                finally
                {
                    Interlocked.Exchange(ref _currentEmulatorStopTaskSource, null)?.TrySetResult(true);
                }
            }

            // Task.Run keeps the ACPI wait and the process exit off the caller's thread.
            BackgroundOperations.Add(Task.Run(ContinueStoppingAsync));
            return await currentEmulatorStopTaskSource.Task;
        }

        /// <summary>
        /// Attaches the SecureEnv error state when the SecureEnv unit exists and reports one,
        /// together with the guest disk details. Otherwise only the guest disk details are
        /// attached, and they may be null.
        /// </summary>
        private void LogAndroidRequestedUserdataWipe()
        {
            SecureEnvState secureEnvState = null;
            var secureEnvCommUnit = _secureEnvCommUnit;
            if (secureEnvCommUnit != null)
            {
                var secureEnvCommState = secureEnvCommUnit.ObservableSecureEnvCommState.GetCurrentState();
                secureEnvState = secureEnvCommState.SecureEnvState;
            }

            var details = secureEnvState != null
                ? new RecordDetails
                {
                    SecureEnvErrorDetails = DatagramRecordUtils.
                        CreateSecureEnvErrorDetails(secureEnvState)
                }
                : null;

            details = details == null ?
                CreateRecordDetailsWithGuestDisk() :
                new RecordDetails
                {
                    SecureEnvErrorDetails = details?.SecureEnvErrorDetails,
                    GuestDiskDetails = _kiwiEmulatorModule.GetGuestDiskDetails()
                };

            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.UserdataWipeRequestedByGuest, details);
        }

        /// <summary>
        /// False whenever no flags are checked out, for example after teardown.
        /// </summary>
        private bool IsDataWipeDialogEnabled()
        {
            return _emulatorLifetimeFlags?.Snapshot.Features.KiwiEmulatorFeature.EnableDataWipeDialog ?? false;
        }

        /// <summary>
        /// Returns a completed task when no stop is running, so awaiting it does not block in that
        /// case.
        /// </summary>
        public Task GetCurrentStoppingTask()
        {
            return _currentEmulatorStopTaskSource?.Task ?? Task.CompletedTask;
        }

        /// <summary>
        /// Raises EmulatorStopping. Then, only when a process wrapper exists and the emulator was
        /// Running when the stop began, it asks the graceful exit delegate how to exit, exits the
        /// process, and reports the exit to the snapshot controller when an exit code is readable.
        /// Teardown and the final NotRunning state follow in every case, with the serial log marked
        /// or backed up according to the stopping reason.
        /// </summary>
        private void DoStop(bool wasRunning)
        {
            try
            {
                EmulatorStopping?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                _log.Error($"could not invoke EmulatorStopping: {e}");
            }

            if (_emulatorProcessWrapper is { } emulatorProcessWrapper && wasRunning)
            {
                IKiwiEmulator.GracefulExitDetails cmdExitDetails = null;
                try
                {
                    cmdExitDetails = _exitEmulatorGracefully.Invoke();
                }
                catch (Exception e)
                {
                    _log.Error($"cannot run graceful emulator exit: {e}");
                }
                // A failed or null answer from the delegate means no graceful wait; the wait time
                // and exit method are applied only when provided.
                emulatorProcessWrapper.WaitForEmulatorToExitGracefully
                    = cmdExitDetails?.Graceful ?? false;
                if (cmdExitDetails?.WaitTimeMs != null)
                {
                    emulatorProcessWrapper.SetGracefulExitWaitTimeMs(cmdExitDetails.WaitTimeMs.Value);
                }
                if (cmdExitDetails?.Graceful == true)
                {
                    _emulatorProcessExitMethod = cmdExitDetails.ExitMethod;
                }

                emulatorProcessWrapper.Exit();

                // The wrapper's exit method wins; the delegate's method is used only when the
                // wrapper reports Unspecified.
                var exitMethod = emulatorProcessWrapper.ExitMethod != EmulatorExitMethod.Unspecified ?
                    emulatorProcessWrapper.ExitMethod : cmdExitDetails?.ExitMethod ??
                    EmulatorExitMethod.Unspecified;
                int? processExitCode = null;
                try
                {
                    processExitCode = emulatorProcessWrapper.ExitCode;
                }
                catch (InvalidOperationException e)
                {
                    _log.Error(
                        $"failed to get exit code (process still running and shouldn't be): {e}");
                }

                // The snapshot controller hears about the exit only when an exit code could be
                // read.
                if(processExitCode is { } exitCode)
                {
                    _kiwiEmulatorSnapshotController.HandleEmulatorExit(exitMethod: exitMethod, exitCode: exitCode);
                }
            }

            try
            {
                TearDownKiwiEmulatorUnits();
            }
            catch (Exception e)
            {
                _log.Error($"exception while tearing down emulator modules: {e}");
            }
            
            GraphicsApiInUse = GraphicsApiType.Unspecified;
            
            var stoppingReason = Stopping.Types.StoppingReason.Unspecified;
            // Falls back to Unspecified when the state has no Stopping part.
            _kiwiEmulatorState.Mutate(state =>
            {
                stoppingReason = state.Stopping?.StoppingReason ?? stoppingReason;

                if (!string.IsNullOrEmpty(_emulatorSerialLogFile))
                {
                    // ProxyExitRequested keeps the serial log in place, marked with the check
                    // suffix and a timestamp; any other reason backs it up.
                    if (stoppingReason == Stopping.Types.StoppingReason.ProxyExitRequested)
                    {
                        LogUtil.AddCheckAndTimestampToLogFiles(
                            _emulatorSerialLogFile, SerialLogFileCheckSuffix);
                    }
                    else
                    {
                        LogUtil.BackUpLogFile(_emulatorSerialLogFile);
                    }
                }

                // NotRunning keeps the last known health status, and the connection states and
                // per-launch guest data are cleared so the next launch starts from empty.
                state.NotRunning = new NotRunning
                {
                    LastKnownHealthStatus = state.Stopping?.LastKnownHealthStatus ??
                        HealthStatus.Unknown
                };
                state.Guest = KiwiEmulatorState.Types.ConnectionStatus.NotAvailable;
                state.Host = KiwiEmulatorState.Types.ConnectionStatus.NotAvailable;
                state.GuestAcpi = KiwiEmulatorState.Types.ConnectionStatus.NotAvailable;

                state.KiwiVmState = null;
                state.KiwiVmProcessState = null;
                state.PcsState = null;
                state.AndroidUserStates.Clear();
                state.WindowState = null;
                state.GuestKernelPanicDetected = false;

                return true;
            });
        }

        private static Task LogNetworkDetailsAsync()
        {
            // This reaches into internals of the networking stack, so we make it a task
            // to avoid blocking the main startup thread.
            return Task.Run(() =>
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var networkInterface in networkInterfaces)
                {
                    var networkProperties = networkInterface.GetIPProperties();

                    // Loopback adapters and adapters without IP properties are skipped; only
                    // address families are logged, never the addresses themselves.
                    if (networkInterface.NetworkInterfaceType is NetworkInterfaceType.Loopback ||
                        networkProperties is null)
                    {
                        continue;
                    }
                    
                    var addressesBeingUsed = GetAddressTypeString(networkProperties.UnicastAddresses.Select(addr => addr.Address));
                    var dnsAddressesBeingUsed = GetAddressTypeString(networkProperties.DnsAddresses);
                    _log.Info($"Found NIC type {networkInterface.NetworkInterfaceType}: unicast address type:",
                        $"{addressesBeingUsed}; DNS server address type: {dnsAddressesBeingUsed}");
                }
            });
        }

        /// <summary>
        /// Example: one IPv4 and one IPv6 address give dual-stacked, only IPv6 addresses give v6,
        /// and an empty list or one with only other families gives none.
        /// </summary>
        public static string GetAddressTypeString(IEnumerable<IPAddress> ipAddresses)
        {
            bool hasV4 = false;
            bool hasV6 = false;

            foreach (var ipAddress in ipAddresses)
            {
                switch (ipAddress.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        hasV4 = true;
                        break;
                    case AddressFamily.InterNetworkV6:
                        hasV6 = true;
                        break;
                }
            }

            if (hasV4 && hasV6)
            {
                return "dual-stacked";
            }
            else if (hasV4)
            {
                return "v4";
            }
            else if (hasV6)
            {
                return "v6";
            }
            
            return "none";
        }

        /// <summary>
        /// The _disposed flag makes a second call return at once. The first call tears down the
        /// units, disposes the snapshot controller, then swaps the process wrapper to null and
        /// disposes it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            TearDownKiwiEmulatorUnits();
            _kiwiEmulatorSnapshotController.Dispose();
            Interlocked.Exchange(ref _emulatorProcessWrapper, null)?.Dispose();
        }
        
        /// <summary>
        /// StartOrResume exceptions are logged and reported as false, which LaunchEmulatorProcess
        /// turns into InitializationException.
        /// </summary>
        private bool TryStart(WindowedProcessWrapper child)
        {
            try
            {
                child.StartOrResume();
                return true;
            }
            catch (Exception e)
            {
                _log.Error($"exception when starting emulator process: {e}");
                return false;
            }
        }

        private int GetHardwareMultiplier()
        {
            return 1;
        }

        /// <summary>
        /// Compares major, minor and build as a Version. Example: 10.0.22556 gives false and
        /// 10.0.22557 gives true; any higher major version also passes.
        /// </summary>
        private async Task<bool> SupportWindowedGameOptimizationAsync()
        {
            var os = await _hardwareInfoModule.GetOperatingSystemAsync();

            // Requires Windows build 22557 or later.
            return new Version(os.MajorVersion, os.MinorVersion, os.Build) >= new Version(10, 0, 22557);
        }

        /// <summary>
        /// Opens the existing file in the requested mode and closes it at once. A missing file or
        /// any open error logs a warning and returns false.
        /// </summary>
        internal static bool CheckDiskAccess(string imagePath, bool writable)
        {
            try
            {
                using (new FileStream(
                    imagePath, FileMode.Open, writable ? FileAccess.ReadWrite : FileAccess.Read))
                {
                    _log.Debug($"{imagePath} {writable:read-write|readonly} access verified.");
                }

                return true;
            }
            catch (Exception e)
            {
                _log.Warn($"Cannot access {imagePath} in {writable:read-write|readonly} mode: {e}");
                return false;
            }
        }

        /// <summary>
        /// Missing available or recommended values are logged as -1, and the change is marked as
        /// coming from Startup.
        /// </summary>
        private void LogMemoryAllocation(MemoryRecommendation memoryRecommendation)
        {
            RecordDetails recordDetails = new RecordDetails()
            {
                MemoryAllocationDetails = new MemoryAllocationDetails()
                {
                    AvailableVirtualMemMb = memoryRecommendation.AvailableVirtualRamMb ?? -1,
                    MinGuestMemMb = memoryRecommendation.RequiredRamMb,
                    MaxGuestMemMb = memoryRecommendation.MaximumGuestMemoryMb,
                    GuestMemMb = memoryRecommendation.RecommendedRamMb ?? -1,
                    ConstrainedByAvailableRam = memoryRecommendation.IsConstrainedByAvailableRam(),
                    ChangeSource = MemoryAllocationDetails.Types.MemoryAllocationChangeSource.Startup
                }
            };
            _recorderLogger.LogInstantEvent(BattlestarEventCode.UpdateMemoryRecommendation, recordDetails);
        }

        /// <summary>
        /// Does nothing unless the emulator is running healthy. It compacts guest memory, switches
        /// the guest mode, and only then tells the policy. ExitMinimumMemoryModeAsync reverses the
        /// order, updating the policy before switching the guest back.
        /// </summary>
        public async Task EnterMinimumMemoryModeAsync(GuestMode guestMode)
        {
            if (!_kiwiEmulatorState.GetCurrentState().IsRunningHealthy())
            {
                return;
            }

            await _kiwiEmulatorModule.RequestController.CompactGuestProcessesMemoryAsync(
                new CompactGuestProcessesMemoryRequest
                {
                    Purpose = CompactGuestProcessesMemoryRequest.Types.Purpose.GameOptimization
                });

            await _kiwiEmulatorModule.RequestController.SetGuestModeAsync(new SetGuestModeRequest
            {
                Mode = guestMode
            });

            _memoryPolicy.EnterMinimumMemoryMode();
        }

        public async Task ExitMinimumMemoryModeAsync(GuestMode guestMode)
        {
            if (!_kiwiEmulatorState.GetCurrentState().IsRunningHealthy())
            {
                return;
            }

            _memoryPolicy.ExitMinimumMemoryMode();
            await _kiwiEmulatorModule.RequestController.SetGuestModeAsync(new SetGuestModeRequest { Mode = guestMode });
        }

        /// <summary>
        /// Returns null when the module has no guest disk details, so the events that use it can be
        /// logged without details.
        /// </summary>
        private RecordDetails CreateRecordDetailsWithGuestDisk()
        {
            if (_kiwiEmulatorModule.GetGuestDiskDetails() is not { } guestDiskDetails)
            {
                return null;
            }

            return new RecordDetails
            {
                GuestDiskDetails = guestDiskDetails,
            };
        }

        /// <summary>
        /// Reason passed when a process scope is invalidated at teardown.
        /// </summary>
        private class KiwiEmulatorProcessTeardownReason : SingletonReason<KiwiEmulatorProcessTeardownReason>
        {
        }

        /// <summary>
        /// Scope without a parent that exposes Host, so startup can attach each per-launch unit and
        /// invalidating the scope ends them together.
        /// </summary>
        private class KiwiEmulatorProcessScope : Scope
        {
            public KiwiEmulatorProcessScope()
                : base(null)
            {
            }

            public TUnit HostUnit<TUnit>(TUnit unit) where TUnit : class, IScopeHosted
            {
                return Host(unit);
            }
        }

    }
}
