using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Recorder;
using Jab;
using Microsoft.Extensions.DependencyInjection;

namespace Google.Hpe.Service
{
    /// <summary>
    /// The program's container (its composition root): the services of every imported module, and the
    /// objects the start creates before it (handed to the constructor, each registered under its own class and
    /// the classes it derives from).
    /// </summary>
    [ServiceProvider]
    [Import(typeof(IUtilsServiceProvider))]
    [Import(typeof(ITimingServiceProvider))]
    [Import(typeof(IDIUtilsServiceProvider))]
    [Import(typeof(IObservablesServiceProvider))]
    [Import(typeof(IDataStoreServiceProvider))]
    [Import(typeof(Google.Play.Games.ShellUtils.IShellUtilsServiceProvider))]
    [Import(typeof(IRecorderServiceProvider))]
    [Import(typeof(IHardwareInfoServiceProvider))]
    [Import(typeof(IServiceServiceProvider))]
    [Import(typeof(IBattlestarEnvironmentServiceProvider))]
    [Import(typeof(IServiceUtilServiceProvider))]
    [Import(typeof(ILaunchServiceProvider))]
    [Import(typeof(ICrashUploaderServiceProvider))]
    [Import(typeof(ISystemCompatibilityServiceProvider))]
    [Import(typeof(DriverUtils.IDriverUtilsServiceProvider))]
    [Import(typeof(IWpfServiceProvider))]
    [Import(typeof(IIpcServiceProvider))]
    [Import(typeof(Google.Play.Games.Service.GoogleDesktopServices.IGoogleDesktopServicesServiceProvider))]
    [Import(typeof(PcGameLibraryCommandHandler.AppUninstallerServiceProvider))]
    [Import(typeof(Google.Play.Games.Service.Identity.IIdentityServiceProvider))]
    [Import(typeof(Phenotype.IPhenotypeModuleServiceProvider))]
    [Import(typeof(BackgroundWork.IBackgroundWorkServiceProvider))]
    [Import(typeof(Google.Play.Games.SystemTaskScheduler.ISystemTaskSchedulerServiceProvider))]
    [Import(typeof(Perfetto.IPerfettoServiceProvider))]
    [Import(typeof(NetworkHealthcheck.INetworkHealthcheckServiceProvider))]
    [Import(typeof(Adb.IAdbServiceProvider))]
    [Import(typeof(Google.Play.Games.Service.Encryption.IEncryptionServiceProvider))]
    [Import(typeof(Accounts.Auth.IAuthServiceProvider))]
    [Import(typeof(Client.IClientServiceProvider))]
    [Import(typeof(Security.ISecurityServiceProvider))]
    [Import(typeof(ToastNotifications.IToastNotificationsServiceProvider))]
    [Import(typeof(AppSession.IAppSessionServiceProvider))]
    [Import(typeof(SecureEnv.ISecureEnvServiceProvider))]
    [Import(typeof(Internal.IInternalServiceProvider))]
    [Import(typeof(Accounts.Logging.IAccountsLoggingServiceProvider))]
    [Import(typeof(AppLibrary.IAppLibraryServiceProvider))]
    [Import(typeof(Accounts.Identity.IAccountsIdentityServiceProvider))]
    [Import(typeof(Errors.IErrorsServiceProvider))]
    [Import(typeof(Accounts.Storage.IAccountsStorageServiceProvider))]
    [Import(typeof(Accounts.IAccountsServiceProvider))]
    [Import(typeof(UserSettings.IUserSettingsServiceProvider))]
    [Import(typeof(SelfUpdate.ISelfUpdateServiceProvider))]
    [Import(typeof(BsTrace.IBsTraceServiceProvider))]
    [Import(typeof(BlueScreenMonitoring.IBlueScreenMonitoringServiceProvider))]
    [Import(typeof(RuntimeSettings.IRuntimeSettingsServiceProvider))]
    [Import(typeof(Nexus.INexusServiceProvider))]
    [Import(typeof(UserData.IUserDataServiceProvider))]
    [Import(typeof(SystemUtilization.ISystemUtilizationServiceProvider))]
    [Import(typeof(BackgroundTrace.IBackgroundTraceServiceProvider))]
    [Import(typeof(VulkanDevicePropertiesProvider.VulkanDevicePropertiesProviderServiceProvider))]
    [Import(typeof(EmulatorInstaller.IEmulatorInstallerServiceProvider))]
    [Import(typeof(AppShortcuts.IAppShortcutsServiceProvider))]
    [Import(typeof(GlobalState.IGlobalStateServiceProvider))]
    [Import(typeof(Google.Play.Games.Service.HardwareInfo.IHardwareInfoModuleServiceProvider))]
    [Import(typeof(Emulator.IEmulatorServiceProvider))]
    [Import(typeof(AndroidUsers.IAndroidUsersServiceProvider))]
    [Import(typeof(GpuDriverNudges.IGpuDriverNudgesServiceProvider))]
    [Import(typeof(Dev.IDevServiceProvider))]
    [Import(typeof(SystemSettings.ISystemSettingsServiceProvider))]
    [Import(typeof(Gateway.IGatewayServiceProvider))]
    [Import(typeof(Security.DroidGuard.IDroidGuardServiceProvider))]
    [Import(typeof(InGamePurchase.IInGamePurchaseServiceProvider))]
    [Import(typeof(Monitoring.IMonitoringServiceProvider))]
    [Import(typeof(Keystore.IKeystoreServiceProvider))]
    [Import(typeof(Instances.IInstancesServiceProvider))]
    [Import(typeof(KiwiEmulator.FileTransfer.IFileTransferServiceProvider))]
    [Import(typeof(Feedback.IProdFeedbackModuleProvider))]
    [Import(typeof(Feedback.IDevFeedbackModuleProvider))]
    [Import(typeof(SelfAuditing.ISelfAuditingServiceProvider))]
    [Import(typeof(KiwiEmulator.IKiwiEmulatorServiceProvider))]
    [Import(typeof(KiwiEmulator.DataWipeFix.IDataWipeFixServiceProvider))]
    [Import(typeof(GuestEvents.IGuestEventsServiceProvider))]
    [Import(typeof(MiniBugReport.IMiniBugReportServiceProvider))]
    [Import(typeof(AppLauncher.IAppLauncherServiceProvider))]
    [Import(typeof(Runtime.IRuntimeServiceProvider))]
    [Import(typeof(Security.Signals.ISignalsServiceProvider))]
    [Import(typeof(ContentSyncForPc.IContentSyncForPcServiceProvider))]
    public sealed class BssServiceProvider : IBssServiceProvider
    {
        private readonly JabModuleReader _modules;
        private readonly ServiceProvider _provider;

        /// <summary>
        /// The modules of the edition this build is not (<see cref="BuildTimeConstants.IsDevEmulator"/>): left out.
        /// </summary>
        private static readonly Type[] _otherEditionModules = BuildTimeConstants.IsDevEmulator
            ? new[] { typeof(Feedback.IProdFeedbackModuleProvider), typeof(TrayIcon.ITrayIconServiceProvider.ProdEdition),
                typeof(SelfAuditing.ISelfAuditingServiceProvider.ProdEdition) }
            : new[] { typeof(Feedback.IDevFeedbackModuleProvider), typeof(TrayIcon.ITrayIconServiceProvider.DevEdition),
                typeof(SelfAuditing.ISelfAuditingServiceProvider.DevEdition), typeof(AppSession.IAppSessionServiceProvider.DevEdition) };

        public BssServiceProvider(params object[] instances)
            : this(Array.Empty<Type>(), _ => { }, instances)
        {
        }

        /// <param name="leftOutModules">Imported modules whose services are not registered.</param>
        /// <param name="replace">Registers services in place of the modules' ones (the last registration wins).</param>
        /// <param name="instances">Objects registered as they are, each under its class and base classes.</param>
        internal BssServiceProvider(IEnumerable<Type> leftOutModules, Action<IServiceCollection> replace,
            params object[] instances)
        {
            var services = new ServiceCollection();
            foreach (var instance in instances)
            {
                for (var type = instance.GetType(); type != typeof(object); type = type.BaseType!)
                {
                    services.AddSingleton(type, instance);
                }
            }
            _modules = new JabModuleReader(services, leftOutModules.Concat(_otherEditionModules)).Read(typeof(BssServiceProvider));
            replace(services);
            Services = services.ToList();
            _provider = services.BuildServiceProvider();
        }

        /// <summary>
        /// What is registered, in registration order.
        /// </summary>
        internal IReadOnlyList<ServiceDescriptor> Services { get; }

        public T GetService<T>() => _provider.GetRequiredService<T>();

        public bool IsService(Type serviceType) =>
            _provider.GetRequiredService<IServiceProviderIsService>().IsService(serviceType);

        public IEnumerable<Type> GetDirectDependencies<T>() => GetDirectDependencies(typeof(T));

        public IEnumerable<Type> GetDirectDependencies(Type serviceType) => _modules.GetDirectDependencies(serviceType);

        public ValueTask DisposeAsync() => _provider.DisposeAsync();
    }
}
