using System;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.Keystore;
using Google.Hpe.Service.Nexus;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SecureEnv;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.UserData;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.KiwiEmulator
{
    public sealed partial class KiwiEmulator
    {
        /// <summary>
        /// Creates an emulator from the module's own parts and the program's injected services.
        /// Each emulator gets its own block device adapter, since it hosts that adapter and ends
        /// it with itself.
        /// </summary>
        public sealed class Factory : IKiwiEmulator.IFactory
        {
            private readonly IPhenotypeModule _phenotypeModule;
            private readonly ISystemCompatibilityModule _systemCompatibilityModule;
            private readonly ISystemSettingsModule _systemSettingsModule;
            private readonly IUserDataModule _userDataModule;
            private readonly IJobObject _jobObject;
            private readonly IRuntimeSettingsModule _runtimeSettingsModule;
            private readonly ILogDirectory _logDirectory;
            private readonly IMultiWindowFlags _multiWindowFlags;
            private readonly IEventSchedulerFactory _eventSchedulerFactory;
            private readonly IDelayer _delayer;
            private readonly IHardwareInfoModule _hardwareInfoModule;
            private readonly IGraphicsSettingsAdapter _graphicsSettingsAdapter;
            private readonly INexusDriverManagerModule _nexusDriverManagerModule;
            private readonly IVulkanLayerInfo _vulkanLayerInfo;
            private readonly IBssConfigurationProvider _bssConfigurationProvider;
            private readonly IDataStore _dataStore;
            private readonly IStatePersister _statePersister;
            private readonly IIoOperations _ioOperations;
            private readonly INexusRequirementsModule _nexusRequirementsModule;
            private readonly IBattlestarEnvironment _battlestarEnvironment;
            private readonly TimeZoneUtils _timeZoneUtils;
            private readonly IHardwareCompatibilityLib _hardwareCompatibilityLib;
            private readonly IBssCrashReporter _crashReporter;
            private readonly ISecureEnvCommUnitFactory _secureEnvCommUnitFactory;
            private readonly INexusOdmModule _nexusOdmModule;
            private readonly IKeystoreModule _keystoreModule;
            private readonly IKernel32NativeMethods _kernel32NativeMethods;
            private readonly IUser32NativeMethods _user32NativeMethods;
            private readonly IAvailableDiskSpaceMonitor? _diskSpaceMonitor;
            private readonly IDialogService? _dialogService;

            public Factory(
                IPhenotypeModule phenotypeModule,
                ISystemCompatibilityModule systemCompatibilityModule,
                ISystemSettingsModule systemSettingsModule,
                IUserDataModule userDataModule,
                IJobObject jobObject,
                IRuntimeSettingsModule runtimeSettingsModule,
                ILogDirectory logDirectory,
                IMultiWindowFlags multiWindowFlags,
                IEventSchedulerFactory eventSchedulerFactory,
                IDelayer delayer,
                IHardwareInfoModule hardwareInfoModule,
                IGraphicsSettingsAdapter graphicsSettingsAdapter,
                INexusDriverManagerModule nexusDriverManagerModule,
                IVulkanLayerInfo vulkanLayerInfo,
                IBssConfigurationProvider bssConfigurationProvider,
                IDataStore dataStore,
                IStatePersister statePersister,
                IIoOperations ioOperations,
                INexusRequirementsModule nexusRequirementsModule,
                IBattlestarEnvironment battlestarEnvironment,
                TimeZoneUtils timeZoneUtils,
                IHardwareCompatibilityLib hardwareCompatibilityLib,
                IBssCrashReporter crashReporter,
                ISecureEnvCommUnitFactory secureEnvCommUnitFactory,
                INexusOdmModule nexusOdmModule,
                IKeystoreModule keystoreModule,
                IKernel32NativeMethods kernel32NativeMethods,
                IUser32NativeMethods user32NativeMethods,
                IAvailableDiskSpaceMonitor? diskSpaceMonitor = null,
                IDialogService? dialogService = null)
            {
                _phenotypeModule = phenotypeModule;
                _systemCompatibilityModule = systemCompatibilityModule;
                _systemSettingsModule = systemSettingsModule;
                _userDataModule = userDataModule;
                _jobObject = jobObject;
                _runtimeSettingsModule = runtimeSettingsModule;
                _logDirectory = logDirectory;
                _multiWindowFlags = multiWindowFlags;
                _eventSchedulerFactory = eventSchedulerFactory;
                _delayer = delayer;
                _hardwareInfoModule = hardwareInfoModule;
                _graphicsSettingsAdapter = graphicsSettingsAdapter;
                _nexusDriverManagerModule = nexusDriverManagerModule;
                _vulkanLayerInfo = vulkanLayerInfo;
                _bssConfigurationProvider = bssConfigurationProvider;
                _dataStore = dataStore;
                _statePersister = statePersister;
                _ioOperations = ioOperations;
                _nexusRequirementsModule = nexusRequirementsModule;
                _battlestarEnvironment = battlestarEnvironment;
                _timeZoneUtils = timeZoneUtils;
                _hardwareCompatibilityLib = hardwareCompatibilityLib;
                _crashReporter = crashReporter;
                _secureEnvCommUnitFactory = secureEnvCommUnitFactory;
                _nexusOdmModule = nexusOdmModule;
                _keystoreModule = keystoreModule;
                _kernel32NativeMethods = kernel32NativeMethods;
                _user32NativeMethods = user32NativeMethods;
                _diskSpaceMonitor = diskSpaceMonitor;
                _dialogService = dialogService;
            }

            public IKiwiEmulator Create(
                IKiwiEmulatorModule kiwiEmulatorModule,
                MutableProtoObservable<KiwiEmulatorState> kiwiEmulatorState,
                IPhenotypeFlagsController phenotypeFlagsController,
                IPhenotypeController phenotypeController,
                IHardwareProvider hardwareProvider,
                IKiwiEmulatorScopedController scopedController,
                IHypervisorController hypervisorController,
                IRecorderLogger recorderLogger,
                IRecorderState recorderState,
                Func<IKiwiEmulator.GracefulExitDetails> exitEmulatorGracefully,
                bool dynamicMemoryManagementEnabled)
            {
                return new KiwiEmulator(
                    kiwiEmulatorModule, kiwiEmulatorState, phenotypeFlagsController, _phenotypeModule,
                    phenotypeController, _systemCompatibilityModule, _systemSettingsModule, hardwareProvider,
                    _userDataModule, scopedController, _jobObject, _runtimeSettingsModule, hypervisorController,
                    recorderLogger, recorderState, exitEmulatorGracefully, _logDirectory, _multiWindowFlags,
                    _eventSchedulerFactory, _delayer, _hardwareInfoModule, _graphicsSettingsAdapter,
                    new EmulatorBlockDeviceAdapter(_jobObject, _battlestarEnvironment, _nexusDriverManagerModule,
                        _phenotypeModule),
                    _vulkanLayerInfo, dynamicMemoryManagementEnabled, _bssConfigurationProvider, _dataStore,
                    _statePersister, _ioOperations, _nexusRequirementsModule, _battlestarEnvironment, _timeZoneUtils,
                    _hardwareCompatibilityLib, _crashReporter, _secureEnvCommUnitFactory, _nexusOdmModule,
                    _keystoreModule, _kernel32NativeMethods, _user32NativeMethods, _diskSpaceMonitor, _dialogService);
            }
        }
    }
}
