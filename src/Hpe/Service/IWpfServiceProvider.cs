using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Theme;
using Google.Hpe.Service.Theme.API;
using Google.Hpe.Service.UI;
using Google.Play.Games.Service.UI;
using Jab;

namespace Google.Hpe.Service
{
    /// <summary>
    /// Registrations of services that are WPF objects or are made from them (the application, its dispatcher,
    /// windows), apart from the rest so that the container can be built where WPF can't load.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IExitService), typeof(ExitService))]
    [Singleton(typeof(ShutdownBlocker))]
    [Singleton(typeof(PrimaryInstanceSetup))]
    [Singleton(typeof(SingleInstanceRunner))]
    [Singleton(typeof(IStageManager), typeof(StageManager))]
    [Singleton(typeof(SystemCompatibilityCheckerModule))]
    [Transient(typeof(IEagerService<Scoping.BssStages.Visible>), Factory = nameof(SystemCompatibilityCheckerModuleAsEagerService))]
    [Singleton(typeof(IThemeResources), typeof(ThemeResources))]
    [Singleton(typeof(IThemeModule), typeof(ThemeModule))]
    [Singleton(typeof(IDialogService), typeof(DialogService))]
    [Singleton(typeof(INotificationService), typeof(NotificationService))]
    [Singleton(typeof(ILibraryDialogService), typeof(LibraryDialogService))]
    [Singleton(typeof(ISystemComponentModelService), typeof(SystemComponentModelService))]
    [Singleton(typeof(IAppSessionManagerManager), typeof(AppSessionManagerManager))]
    [Singleton(typeof(AppSession.EmulatorSurface.EmulatorSurfaceScope.Factory))]
    [Singleton(typeof(KiwiEmulator.FileTransfer.IFilePickerOperations), typeof(KiwiEmulator.FileTransfer.FilePickerOperations))]
    [Singleton(typeof(AboutBox.Factory))]
    [Singleton(typeof(IAboutBoxShower), typeof(AboutBoxShower))]
    [Singleton(typeof(AppLauncher.IAccountChooser), typeof(AppLauncher.AccountChooser))]
    [Singleton(typeof(AppLauncher.ShowChooserDialogTaskDelegate), Factory = nameof(CreateAccountChooserDialog))]
    [Singleton(typeof(ProgramLauncher))]
    [Singleton(typeof(ProgramLauncher.CheckLogDirectoryStage))]
    [Singleton(typeof(ProgramLauncher.CheckLogDirectoryStage.AbortForLogDirectoryErrorStage))]
    [Singleton(typeof(ProgramLauncher.ConnectCrashReportingStage))]
    [Singleton(typeof(ProgramLauncher.LaunchModeSelectionStage))]
    [Singleton(typeof(ProgramLauncher.PrimaryInstanceStage))]
    [Singleton(typeof(ProgramLauncher.PrimaryInstanceStage.AbortStage))]
    [Singleton(typeof(ProgramLauncher.PrimaryInstanceStage.RunAppStage))]
    [Singleton(typeof(ProgramLauncher.PrimaryInstanceStage.StartUpAppStage))]
    [Singleton(typeof(ProgramLauncher.PrimaryInstanceUninstallStage))]
    [Singleton(typeof(ProgramLauncher.SubsequentInstanceStage))]
    [Singleton(typeof(ProgramLauncher.SubsequentInstanceUninstallStage))]
    [Import(typeof(TrayIcon.ITrayIconServiceProvider))]
    [Import(typeof(Feedback.IFeedbackServiceProvider))]
    [Singleton(typeof(Util.IClipboardOperations), typeof(Util.ClipboardOperations))]
    [Singleton(typeof(Clipboard.IClipboardMonitor), typeof(Clipboard.ClipboardMonitor))]
    [Singleton(typeof(Clipboard.ClipboardModule))]
    [Transient(typeof(IEagerService<Scoping.BssStages.EmulatorCompatible>),
        typeof(SelfStartingEagerService<Scoping.BssStages.EmulatorCompatible, Clipboard.ClipboardModule>))]
    [Singleton(typeof(KiwiEmulator.DataWipeFix.IDataWipeFixUiManager), typeof(KiwiEmulator.DataWipeFix.DataWipeFixUiManager))]
    [Singleton(typeof(KiwiEmulator.DataWipeFix.GameReinstallCompleteNotificationManager))]
    [Singleton(typeof(KiwiEmulator.DataWipeFix.DataWipeFixModule))]
    [Transient(typeof(IEagerService<Scoping.BssStages.EmulatorCompatible>),
        typeof(SelfStartingEagerService<Scoping.BssStages.EmulatorCompatible, KiwiEmulator.DataWipeFix.DataWipeFixModule>))]
    public interface IWpfServiceProvider
    {
        /// <summary>
        /// The account chooser's dialog: a window shown on the main thread.
        /// </summary>
        internal static AppLauncher.ShowChooserDialogTaskDelegate CreateAccountChooserDialog(
            System.Windows.Threading.Dispatcher dispatcher) => new AppLauncher.AccountChooserDialog(dispatcher).ShowAsync;

        /// <summary>
        /// The singleton compatibility checker as an eager service, so that it repeats a quiet check loudly once the
        /// tray icon is visible.
        /// </summary>
        internal static IEagerService<Scoping.BssStages.Visible> SystemCompatibilityCheckerModuleAsEagerService(
            SystemCompatibilityCheckerModule systemCompatibilityCheckerModule) => systemCompatibilityCheckerModule;
    }
}
