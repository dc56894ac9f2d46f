using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Service.Resources;

/// <summary>
/// The user-facing texts, read from StringResources.resx in the culture set through
/// <see cref="Culture"/>. Shaped like the class ResXFileCodeGenerator writes.
/// </summary>
[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[DebuggerNonUserCode]
[CompilerGenerated]
public class StringResources
{
    private static ResourceManager? _resourceManager;
    private static CultureInfo? _culture;

    internal StringResources()
    {
    }

    /// <summary>The resource manager over the embedded StringResources table.</summary>
    public static ResourceManager ResourceManager =>
        _resourceManager ??= new ResourceManager(
            "Google.Play.Games.Service.Resources.StringResources", typeof(StringResources).Assembly);

    /// <summary>The culture texts are looked up in; null means the current UI culture.</summary>
    public static CultureInfo? Culture
    {
        get => _culture;
        set => _culture = value;
    }

    /// <summary>Looks up a localized string similar to Version {VERSION_CODE}.</summary>
    public static string AboutBoxVersionText => ResourceManager.GetString("AboutBoxVersionText", _culture)!;

    /// <summary>Looks up a localized string similar to Ads settings.</summary>
    public static string AdSettingsPageTitle => ResourceManager.GetString("AdSettingsPageTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Advanced settings.</summary>
    public static string AdvancedSettingsAppTitle => ResourceManager.GetString("AdvancedSettingsAppTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Something went wrong and your game data on this PC has to be reset. Send feedback to help us fix the problem..</summary>
    public static string AndroidWipeRequiredProd_v2025 => ResourceManager.GetString("AndroidWipeRequiredProd_v2025", _culture)!;

    /// <summary>Looks up a localized string similar to Play Games.</summary>
    public static string ApplicationName => ResourceManager.GetString("ApplicationName", _culture)!;

    /// <summary>Looks up a localized string similar to The installation couldn't be canceled. Try again..</summary>
    public static string CancelInstallErrorText => ResourceManager.GetString("CancelInstallErrorText", _culture)!;

    /// <summary>Looks up a localized string similar to Couldn't cancel installation.</summary>
    public static string CancelInstallErrorTitle => ResourceManager.GetString("CancelInstallErrorTitle", _culture)!;

    /// <summary>Looks up a localized string similar to A game is running. Close it and continue?.</summary>
    public static string CloseGameSessionConfirmationText => ResourceManager.GetString("CloseGameSessionConfirmationText", _culture)!;

    /// <summary>Looks up a localized string similar to Some files of the app are missing or damaged. Reinstall the app to fix this..</summary>
    public static string CorruptInstallationText => ResourceManager.GetString("CorruptInstallationText", _culture)!;

    /// <summary>Looks up a localized string similar to Installation is damaged.</summary>
    public static string CorruptInstallationTitle => ResourceManager.GetString("CorruptInstallationTitle", _culture)!;

    /// <summary>Looks up a localized string similar to This message is no longer available..</summary>
    public static string CrmNotificationNotFoundBody => ResourceManager.GetString("CrmNotificationNotFoundBody", _culture)!;

    /// <summary>Looks up a localized string similar to Message not found.</summary>
    public static string CrmNotificationNotFoundTitle => ResourceManager.GetString("CrmNotificationNotFoundTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Deals week.</summary>
    public static string DealsWeekHeading => ResourceManager.GetString("DealsWeekHeading", _culture)!;

    /// <summary>Looks up a localized string similar to Find special offers on games this week..</summary>
    public static string DealsWeekText => ResourceManager.GetString("DealsWeekText", _culture)!;

    /// <summary>Looks up a localized string similar to {PRODUCT_NAME} is starting….</summary>
    public static string DevLaunchingMessage => ResourceManager.GetString("DevLaunchingMessage", _culture)!;

    /// <summary>Looks up a localized string similar to Tip: Connect with adb once the emulator has started..</summary>
    public static string DevLaunchingTip => ResourceManager.GetString("DevLaunchingTip", _culture)!;

    /// <summary>Looks up a localized string similar to {PRODUCT_NAME} is stopping….</summary>
    public static string DevStoppingMessage => ResourceManager.GetString("DevStoppingMessage", _culture)!;

    /// <summary>Looks up a localized string similar to Tip: The emulator can be started again from the tray icon menu..</summary>
    public static string DevStoppingTip => ResourceManager.GetString("DevStoppingTip", _culture)!;

    /// <summary>Looks up a localized string similar to Running {PRODUCT_NAME} inside a virtual machine is not supported..</summary>
    public static string DevVMNotSupportedWarning => ResourceManager.GetString("DevVMNotSupportedWarning", _culture)!;

    /// <summary>Looks up a localized string similar to Play Games Developer Emulator.</summary>
    public static string DeveloperEditionName => ResourceManager.GetString("DeveloperEditionName", _culture)!;

    /// <summary>Looks up a localized string similar to Cancel.</summary>
    public static string DialogCancelText => ResourceManager.GetString("DialogCancelText", _culture)!;

    /// <summary>Looks up a localized string similar to Close.</summary>
    public static string DialogCloseText => ResourceManager.GetString("DialogCloseText", _culture)!;

    /// <summary>Looks up a localized string similar to Get started.</summary>
    public static string DialogGetStartedText => ResourceManager.GetString("DialogGetStartedText", _culture)!;

    /// <summary>Looks up a localized string similar to {GAME_TITLE} can't run because your PC is low on memory. Close other programs and try again..</summary>
    public static string EmulatorCantStartLowMemoryDialogText => ResourceManager.GetString("EmulatorCantStartLowMemoryDialogText", _culture)!;

    /// <summary>Looks up a localized string similar to Not enough memory.</summary>
    public static string EmulatorCantStartLowMemoryDialogTitle => ResourceManager.GetString("EmulatorCantStartLowMemoryDialogTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Play Games Developer Emulator is closing….</summary>
    public static string ExitingEmulatorText => ResourceManager.GetString("ExitingEmulatorText", _culture)!;

    /// <summary>Looks up a localized string similar to Play Games is closing….</summary>
    public static string ExitingText_v2025 => ResourceManager.GetString("ExitingText_v2025", _culture)!;

    /// <summary>Looks up a localized string similar to Choose a file for {GAME_TITLE}.</summary>
    public static string FilePickerDialogTitleFormat => ResourceManager.GetString("FilePickerDialogTitleFormat", _culture)!;

    /// <summary>Looks up a localized string similar to The game stopped unexpectedly.</summary>
    public static string GameCrashErrorText => ResourceManager.GetString("GameCrashErrorText", _culture)!;

    /// <summary>Looks up a localized string similar to Couldn't install game.</summary>
    public static string GameInstallErrorTitle => ResourceManager.GetString("GameInstallErrorTitle", _culture)!;

    /// <summary>Looks up a localized string similar to {GAME_TITLE} is ready to play..</summary>
    public static string GameInstallFinishedNotificationBody => ResourceManager.GetString("GameInstallFinishedNotificationBody", _culture)!;

    /// <summary>Looks up a localized string similar to Dismiss.</summary>
    public static string GameInstallFinishedNotificationDismissAction => ResourceManager.GetString("GameInstallFinishedNotificationDismissAction", _culture)!;

    /// <summary>Looks up a localized string similar to Play.</summary>
    public static string GameInstallFinishedNotificationPlayAction => ResourceManager.GetString("GameInstallFinishedNotificationPlayAction", _culture)!;

    /// <summary>Looks up a localized string similar to Installation complete.</summary>
    public static string GameInstallFinishedNotificationTitle => ResourceManager.GetString("GameInstallFinishedNotificationTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Game notifications.</summary>
    public static string GameNotificationSettingsPageTitle => ResourceManager.GetString("GameNotificationSettingsPageTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Play {GAME_TITLE} on {APP_NAME}.</summary>
    public static string GameShortcutDescriptionTemplate => ResourceManager.GetString("GameShortcutDescriptionTemplate", _culture)!;

    /// <summary>Looks up a localized string similar to {GAME_TITLE} couldn't be uninstalled. Try again..</summary>
    public static string GameUninstallErrorText => ResourceManager.GetString("GameUninstallErrorText", _culture)!;

    /// <summary>Looks up a localized string similar to Couldn't uninstall game.</summary>
    public static string GameUninstallErrorTitle => ResourceManager.GetString("GameUninstallErrorTitle", _culture)!;

    /// <summary>Looks up a localized string similar to {GAME_TITLE} couldn't be updated. Try again..</summary>
    public static string GameUpdateErrorText => ResourceManager.GetString("GameUpdateErrorText", _culture)!;

    /// <summary>Looks up a localized string similar to Couldn't update game.</summary>
    public static string GameUpdateErrorTitle => ResourceManager.GetString("GameUpdateErrorTitle", _culture)!;

    /// <summary>Looks up a localized string similar to All your games have been reinstalled..</summary>
    public static string GamesReinstalledNotificationBodyAll => ResourceManager.GetString("GamesReinstalledNotificationBodyAll", _culture)!;

    /// <summary>Looks up a localized string similar to Some of your games couldn't be reinstalled. Install them again from the library..</summary>
    public static string GamesReinstalledNotificationBodyPartial => ResourceManager.GetString("GamesReinstalledNotificationBodyPartial", _culture)!;

    /// <summary>Looks up a localized string similar to Games reinstalled.</summary>
    public static string GamesReinstalledNotificationTitle => ResourceManager.GetString("GamesReinstalledNotificationTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Something went wrong. Try again later. Error code: {ERROR_CODE}.</summary>
    public static string GenericErrorWithErrorCodeDialogText_v2025 => ResourceManager.GetString("GenericErrorWithErrorCodeDialogText_v2025", _culture)!;

    /// <summary>Looks up a localized string similar to Something went wrong.</summary>
    public static string GenericErrorWithErrorCodeTitle => ResourceManager.GetString("GenericErrorWithErrorCodeTitle", _culture)!;

    /// <summary>Looks up a localized string similar to OK.</summary>
    public static string GenericYesButtonText => ResourceManager.GetString("GenericYesButtonText", _culture)!;

    /// <summary>Looks up a localized string similar to Your {VENDOR_NAME} graphics driver ({DRIVER_VERSION}) may cause games to crash. Install the driver version your GPU maker recommends..</summary>
    public static string GraphicsDriverLatestCauseCrashesText => ResourceManager.GetString("GraphicsDriverLatestCauseCrashesText", _culture)!;

    /// <summary>Looks up a localized string similar to Your {VENDOR_NAME} graphics driver ({DRIVER_VERSION}) may cause games to crash. Update to the latest driver..</summary>
    public static string GraphicsDriverUnstableCauseCrashesText => ResourceManager.GetString("GraphicsDriverUnstableCauseCrashesText", _culture)!;

    /// <summary>Looks up a localized string similar to Your {VENDOR_NAME} graphics driver may cause games to crash. Update to the latest driver..</summary>
    public static string GraphicsDriversCauseCrashesText => ResourceManager.GetString("GraphicsDriversCauseCrashesText", _culture)!;

    /// <summary>Looks up a localized string similar to This version is no longer supported. Update to keep playing..</summary>
    public static string HardVersionUpdateDialogText_v2025 => ResourceManager.GetString("HardVersionUpdateDialogText_v2025", _culture)!;

    /// <summary>Looks up a localized string similar to Couldn't start game.</summary>
    public static string LaunchGameGenericErrorTitle => ResourceManager.GetString("LaunchGameGenericErrorTitle", _culture)!;

    /// <summary>Looks up a localized string similar to The purchase couldn't be started. Try again later..</summary>
    public static string LaunchPurchaseErrorText => ResourceManager.GetString("LaunchPurchaseErrorText", _culture)!;

    /// <summary>Looks up a localized string similar to Microphone permission.</summary>
    public static string MicrophonePermissionSettingsPageTitle => ResourceManager.GetString("MicrophonePermissionSettingsPageTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Notification settings.</summary>
    public static string NotificationSettingsMenuAction => ResourceManager.GetString("NotificationSettingsMenuAction", _culture)!;

    /// <summary>Looks up a localized string similar to You're offline.</summary>
    public static string OfflineWarningTitle => ResourceManager.GetString("OfflineWarningTitle", _culture)!;

    /// <summary>Looks up a localized string similar to You're offline. Connect to the internet and try again..</summary>
    public static string OfflineWarningTitleText => ResourceManager.GetString("OfflineWarningTitleText", _culture)!;

    /// <summary>Looks up a localized string similar to Connect to the internet to sign in again..</summary>
    public static string OfflineWhenStartingClientWithInvalidTokenText => ResourceManager.GetString("OfflineWhenStartingClientWithInvalidTokenText", _culture)!;

    /// <summary>Looks up a localized string similar to Open source licenses.</summary>
    public static string OpenSourceLicensePageTitle => ResourceManager.GetString("OpenSourceLicensePageTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Your PC is out of disk space. Free up some space and try again..</summary>
    public static string OutOfDiskCriticalText => ResourceManager.GetString("OutOfDiskCriticalText", _culture)!;

    /// <summary>Looks up a localized string similar to Out of disk space.</summary>
    public static string OutOfDiskCriticalTitle_v2025 => ResourceManager.GetString("OutOfDiskCriticalTitle_v2025", _culture)!;

    /// <summary>Looks up a localized string similar to There isn't enough disk space to update this game. Free up some space and try again..</summary>
    public static string OutOfDiskUpdateGameWarningText => ResourceManager.GetString("OutOfDiskUpdateGameWarningText", _culture)!;

    /// <summary>Looks up a localized string similar to Not enough disk space.</summary>
    public static string OutOfDiskUpdateGameWarningTitle => ResourceManager.GetString("OutOfDiskUpdateGameWarningTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Permissions.</summary>
    public static string PermissionSettingsPageTitle => ResourceManager.GetString("PermissionSettingsPageTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Earn points.</summary>
    public static string PlayPointsPromoHeading => ResourceManager.GetString("PlayPointsPromoHeading", _culture)!;

    /// <summary>Looks up a localized string similar to Earn points when you play and buy in games..</summary>
    public static string PlayPointsPromoText => ResourceManager.GetString("PlayPointsPromoText", _culture)!;

    /// <summary>Looks up a localized string similar to This game was turned off because it may be harmful..</summary>
    public static string PlayProtectGameDisabledNotificationNotificationBody => ResourceManager.GetString("PlayProtectGameDisabledNotificationNotificationBody", _culture)!;

    /// <summary>Looks up a localized string similar to Game turned off.</summary>
    public static string PlayProtectGameDisabledNotificationTitle => ResourceManager.GetString("PlayProtectGameDisabledNotificationTitle", _culture)!;

    /// <summary>Looks up a localized string similar to This game may be harmful. Consider uninstalling it..</summary>
    public static string PlayProtectGameRiskNotificationNotificationBody => ResourceManager.GetString("PlayProtectGameRiskNotificationNotificationBody", _culture)!;

    /// <summary>Looks up a localized string similar to Harmful game found.</summary>
    public static string PlayProtectGameRiskNotificationTitle => ResourceManager.GetString("PlayProtectGameRiskNotificationTitle", _culture)!;

    /// <summary>Looks up a localized string similar to This game was uninstalled because it may be harmful..</summary>
    public static string PlayProtectGameUninstalledNotificationNotificationBody => ResourceManager.GetString("PlayProtectGameUninstalledNotificationNotificationBody", _culture)!;

    /// <summary>Looks up a localized string similar to Game uninstalled.</summary>
    public static string PlayProtectGameUninstalledNotificationTitle => ResourceManager.GetString("PlayProtectGameUninstalledNotificationTitle", _culture)!;

    /// <summary>Looks up a localized string similar to This game may not work well on this PC..</summary>
    public static string ProblematicPackageDialogBody => ResourceManager.GetString("ProblematicPackageDialogBody", _culture)!;

    /// <summary>Looks up a localized string similar to {GAME_TITLE} may have problems.</summary>
    public static string ProblematicPackageDialogHeader => ResourceManager.GetString("ProblematicPackageDialogHeader", _culture)!;

    /// <summary>Looks up a localized string similar to Open anyway.</summary>
    public static string ProblematicPackageOpenAppButton => ResourceManager.GetString("ProblematicPackageOpenAppButton", _culture)!;

    /// <summary>Looks up a localized string similar to Details.</summary>
    public static string ProblematicPackageOpenDetailsButton => ResourceManager.GetString("ProblematicPackageOpenDetailsButton", _culture)!;

    /// <summary>Looks up a localized string similar to Quit.</summary>
    public static string QuitWithRunningGamesWarningOkButtonText => ResourceManager.GetString("QuitWithRunningGamesWarningOkButtonText", _culture)!;

    /// <summary>Looks up a localized string similar to Games are still running. Quitting closes them..</summary>
    public static string QuitWithRunningGamesWarningText => ResourceManager.GetString("QuitWithRunningGamesWarningText", _culture)!;

    /// <summary>Looks up a localized string similar to Quit now?.</summary>
    public static string QuitWithRunningGamesWarningTitle => ResourceManager.GetString("QuitWithRunningGamesWarningTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Sign in with {EMAIL} to continue..</summary>
    public static string ReAuthWithDifferentAccountErrorText => ResourceManager.GetString("ReAuthWithDifferentAccountErrorText", _culture)!;

    /// <summary>Looks up a localized string similar to Wrong account.</summary>
    public static string ReAuthWithDifferentAccountErrorTitle => ResourceManager.GetString("ReAuthWithDifferentAccountErrorTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Earn points.</summary>
    public static string ReducedPlayPointsPromoHeading => ResourceManager.GetString("ReducedPlayPointsPromoHeading", _culture)!;

    /// <summary>Looks up a localized string similar to 120 Hz.</summary>
    public static string RefreshRate120 => ResourceManager.GetString("RefreshRate120", _culture)!;

    /// <summary>Looks up a localized string similar to 144 Hz.</summary>
    public static string RefreshRate144 => ResourceManager.GetString("RefreshRate144", _culture)!;

    /// <summary>Looks up a localized string similar to 30 Hz.</summary>
    public static string RefreshRate30 => ResourceManager.GetString("RefreshRate30", _culture)!;

    /// <summary>Looks up a localized string similar to 60 Hz.</summary>
    public static string RefreshRate60 => ResourceManager.GetString("RefreshRate60", _culture)!;

    /// <summary>Looks up a localized string similar to Default.</summary>
    public static string RefreshRateDefault => ResourceManager.GetString("RefreshRateDefault", _culture)!;

    /// <summary>Looks up a localized string similar to Restart the app for this change to take effect..</summary>
    public static string RestartNeededForSettingsChangeText => ResourceManager.GetString("RestartNeededForSettingsChangeText", _culture)!;

    /// <summary>Looks up a localized string similar to Restart needed.</summary>
    public static string RestartNeededForSettingsChangeTitle => ResourceManager.GetString("RestartNeededForSettingsChangeTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Restart your PC to finish turning on virtualization, so that games can run. Restart now?.</summary>
    public static string RestartPcForHypervisorText => ResourceManager.GetString("RestartPcForHypervisorText", _culture)!;

    /// <summary>Looks up a localized string similar to Checking for updates….</summary>
    public static string SelfUpdateCheckingForUpdate => ResourceManager.GetString("SelfUpdateCheckingForUpdate", _culture)!;

    /// <summary>Looks up a localized string similar to Update downloaded.</summary>
    public static string SelfUpdateDownloadComplete => ResourceManager.GetString("SelfUpdateDownloadComplete", _culture)!;

    /// <summary>Looks up a localized string similar to Downloading update… {DOWNLOADED_PERCENTAGE}%.</summary>
    public static string SelfUpdateDownloading => ResourceManager.GetString("SelfUpdateDownloading", _culture)!;

    /// <summary>Looks up a localized string similar to The update failed: {ERROR_MESSAGE}.</summary>
    public static string SelfUpdateErrorGeneric => ResourceManager.GetString("SelfUpdateErrorGeneric", _culture)!;

    /// <summary>Looks up a localized string similar to The update couldn't be installed. Error code: {ERROR_CODE}.</summary>
    public static string SelfUpdateErrorInstallFailed => ResourceManager.GetString("SelfUpdateErrorInstallFailed", _culture)!;

    /// <summary>Looks up a localized string similar to Another update is in progress. Try again later..</summary>
    public static string SelfUpdateErrorOmahaBusy => ResourceManager.GetString("SelfUpdateErrorOmahaBusy", _culture)!;

    /// <summary>Looks up a localized string similar to Installing update… {INSTALL_PERCENTAGE}%.</summary>
    public static string SelfUpdateInstallingUpdate => ResourceManager.GetString("SelfUpdateInstallingUpdate", _culture)!;

    /// <summary>Looks up a localized string similar to Version {NEXT_VERSION} is available.</summary>
    public static string SelfUpdateNewVersionAvailable => ResourceManager.GetString("SelfUpdateNewVersionAvailable", _culture)!;

    /// <summary>Looks up a localized string similar to You have the latest version.</summary>
    public static string SelfUpdateNoUpdate_v2025 => ResourceManager.GetString("SelfUpdateNoUpdate_v2025", _culture)!;

    /// <summary>Looks up a localized string similar to Updates are paused.</summary>
    public static string SelfUpdateOmahaPaused => ResourceManager.GetString("SelfUpdateOmahaPaused", _culture)!;

    /// <summary>Looks up a localized string similar to Ready to install update.</summary>
    public static string SelfUpdateReadyToInstall => ResourceManager.GetString("SelfUpdateReadyToInstall", _culture)!;

    /// <summary>Looks up a localized string similar to Restart to use version {STAGED_VERSION}.</summary>
    public static string SelfUpdateRelaunchForNewVersion => ResourceManager.GetString("SelfUpdateRelaunchForNewVersion", _culture)!;

    /// <summary>Looks up a localized string similar to Starting download….</summary>
    public static string SelfUpdateStartingDownload => ResourceManager.GetString("SelfUpdateStartingDownload", _culture)!;

    /// <summary>Looks up a localized string similar to Starting update….</summary>
    public static string SelfUpdateStartingUpdate => ResourceManager.GetString("SelfUpdateStartingUpdate", _culture)!;

    /// <summary>Looks up a localized string similar to Send feedback.</summary>
    public static string SendFeedbackButtonText => ResourceManager.GetString("SendFeedbackButtonText", _culture)!;

    /// <summary>Looks up a localized string similar to A new version is available. Update for the best experience..</summary>
    public static string SoftVersionUpdateDialogText_v2025 => ResourceManager.GetString("SoftVersionUpdateDialogText_v2025", _culture)!;

    /// <summary>Looks up a localized string similar to Some games reinstalled.</summary>
    public static string SomeGamesReinstalledNotificationTitle => ResourceManager.GetString("SomeGamesReinstalledNotificationTitle", _culture)!;

    /// <summary>Looks up a localized string similar to ADB.</summary>
    public static string TrayIconAdbHeader => ResourceManager.GetString("TrayIconAdbHeader", _culture)!;

    /// <summary>Looks up a localized string similar to Off.</summary>
    public static string TrayIconAdbOffItem => ResourceManager.GetString("TrayIconAdbOffItem", _culture)!;

    /// <summary>Looks up a localized string similar to On.</summary>
    public static string TrayIconAdbOnItem => ResourceManager.GetString("TrayIconAdbOnItem", _culture)!;

    /// <summary>Looks up a localized string similar to Add external account.</summary>
    public static string TrayIconAddExternalAccountItem => ResourceManager.GetString("TrayIconAddExternalAccountItem", _culture)!;

    /// <summary>Looks up a localized string similar to Check for updates.</summary>
    public static string TrayIconCheckForUpdatesItem => ResourceManager.GetString("TrayIconCheckForUpdatesItem", _culture)!;

    /// <summary>Looks up a localized string similar to Collect signals.</summary>
    public static string TrayIconCollectSignalsItem => ResourceManager.GetString("TrayIconCollectSignalsItem", _culture)!;

    /// <summary>Looks up a localized string similar to Developer options.</summary>
    public static string TrayIconDeveloperOptionsHeaderItem => ResourceManager.GetString("TrayIconDeveloperOptionsHeaderItem", _culture)!;

    /// <summary>Looks up a localized string similar to Off.</summary>
    public static string TrayIconDeveloperOptionsOffItem => ResourceManager.GetString("TrayIconDeveloperOptionsOffItem", _culture)!;

    /// <summary>Looks up a localized string similar to On.</summary>
    public static string TrayIconDeveloperOptionsOnItem => ResourceManager.GetString("TrayIconDeveloperOptionsOnItem", _culture)!;

    /// <summary>Looks up a localized string similar to 16:10.</summary>
    public static string TrayIconDisplayRatio16_10_Item => ResourceManager.GetString("TrayIconDisplayRatio16_10_Item", _culture)!;

    /// <summary>Looks up a localized string similar to 16:9.</summary>
    public static string TrayIconDisplayRatio16_9_Item => ResourceManager.GetString("TrayIconDisplayRatio16_9_Item", _culture)!;

    /// <summary>Looks up a localized string similar to 21:9.</summary>
    public static string TrayIconDisplayRatio21_9_Item => ResourceManager.GetString("TrayIconDisplayRatio21_9_Item", _culture)!;

    /// <summary>Looks up a localized string similar to 3:2.</summary>
    public static string TrayIconDisplayRatio3_2_Item => ResourceManager.GetString("TrayIconDisplayRatio3_2_Item", _culture)!;

    /// <summary>Looks up a localized string similar to 9:16 (portrait).</summary>
    public static string TrayIconDisplayRatio9_16_Portait_Item => ResourceManager.GetString("TrayIconDisplayRatio9_16_Portait_Item", _culture)!;

    /// <summary>Looks up a localized string similar to Display ratio.</summary>
    public static string TrayIconDisplayRatioHeaderItem => ResourceManager.GetString("TrayIconDisplayRatioHeaderItem", _culture)!;

    /// <summary>Looks up a localized string similar to The new display ratio applies after the emulator restarts..</summary>
    public static string TrayIconDisplayRatioSelectionText => ResourceManager.GetString("TrayIconDisplayRatioSelectionText", _culture)!;

    /// <summary>Looks up a localized string similar to Display ratio changed.</summary>
    public static string TrayIconDisplayRatioSelectionTitle => ResourceManager.GetString("TrayIconDisplayRatioSelectionTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Edit settings.</summary>
    public static string TrayIconEditSettingsItem => ResourceManager.GetString("TrayIconEditSettingsItem", _culture)!;

    /// <summary>Looks up a localized string similar to Exit.</summary>
    public static string TrayIconExitItem => ResourceManager.GetString("TrayIconExitItem", _culture)!;

    /// <summary>Looks up a localized string similar to Footprint controls.</summary>
    public static string TrayIconFootprintControls => ResourceManager.GetString("TrayIconFootprintControls", _culture)!;

    /// <summary>Looks up a localized string similar to Force flag refresh.</summary>
    public static string TrayIconForcePhenotypeRefreshItem => ResourceManager.GetString("TrayIconForcePhenotypeRefreshItem", _culture)!;

    /// <summary>Looks up a localized string similar to Force sign out.</summary>
    public static string TrayIconForceSignOutItem => ResourceManager.GetString("TrayIconForceSignOutItem", _culture)!;

    /// <summary>Looks up a localized string similar to Gather performance trace.</summary>
    public static string TrayIconGatherPerformanceTraceItem => ResourceManager.GetString("TrayIconGatherPerformanceTraceItem", _culture)!;

    /// <summary>Looks up a localized string similar to Graphics settings.</summary>
    public static string TrayIconGraphicsSettingsItem => ResourceManager.GetString("TrayIconGraphicsSettingsItem", _culture)!;

    /// <summary>Looks up a localized string similar to Guest ANGLE (Nexus).</summary>
    public static string TrayIconGraphicsStackGuestAngleNexusItem => ResourceManager.GetString("TrayIconGraphicsStackGuestAngleNexusItem", _culture)!;

    /// <summary>Looks up a localized string similar to Guest ANGLE (Vulkan).</summary>
    public static string TrayIconGraphicsStackGuestAngleVulkanItem => ResourceManager.GetString("TrayIconGraphicsStackGuestAngleVulkanItem", _culture)!;

    /// <summary>Looks up a localized string similar to Host ANGLE (D3D11).</summary>
    public static string TrayIconGraphicsStackHostAngleD3D11Item => ResourceManager.GetString("TrayIconGraphicsStackHostAngleD3D11Item", _culture)!;

    /// <summary>Looks up a localized string similar to System default.</summary>
    public static string TrayIconGraphicsStackSystemDefaultItem => ResourceManager.GetString("TrayIconGraphicsStackSystemDefaultItem", _culture)!;

    /// <summary>Looks up a localized string similar to Home.</summary>
    public static string TrayIconHomeItem => ResourceManager.GetString("TrayIconHomeItem", _culture)!;

    /// <summary>Looks up a localized string similar to Install app.</summary>
    public static string TrayIconInstallAppItem => ResourceManager.GetString("TrayIconInstallAppItem", _culture)!;

    /// <summary>Looks up a localized string similar to Internal settings.</summary>
    public static string TrayIconInternalSettingsItem => ResourceManager.GetString("TrayIconInternalSettingsItem", _culture)!;

    /// <summary>Looks up a localized string similar to Emulator input.</summary>
    public static string TrayIconKiwiInputItem => ResourceManager.GetString("TrayIconKiwiInputItem", _culture)!;

    /// <summary>Looks up a localized string similar to Launch app.</summary>
    public static string TrayIconLaunchAppItem => ResourceManager.GetString("TrayIconLaunchAppItem", _culture)!;

    /// <summary>Looks up a localized string similar to Launch emulator.</summary>
    public static string TrayIconLaunchEmulatorItem => ResourceManager.GetString("TrayIconLaunchEmulatorItem", _culture)!;

    /// <summary>Looks up a localized string similar to Library.</summary>
    public static string TrayIconLibraryItem => ResourceManager.GetString("TrayIconLibraryItem", _culture)!;

    /// <summary>Looks up a localized string similar to Mouse input mode.</summary>
    public static string TrayIconMouseInputModeHeaderItem => ResourceManager.GetString("TrayIconMouseInputModeHeaderItem", _culture)!;

    /// <summary>Looks up a localized string similar to Open details page.</summary>
    public static string TrayIconOpenDetailsPageItem => ResourceManager.GetString("TrayIconOpenDetailsPageItem", _culture)!;

    /// <summary>Looks up a localized string similar to Page file setting.</summary>
    public static string TrayIconPageFileSettingItem => ResourceManager.GetString("TrayIconPageFileSettingItem", _culture)!;

    /// <summary>Looks up a localized string similar to Flags debug.</summary>
    public static string TrayIconPhenotypeFlagsDebugItem => ResourceManager.GetString("TrayIconPhenotypeFlagsDebugItem", _culture)!;

    /// <summary>Looks up a localized string similar to Refresh rate.</summary>
    public static string TrayIconRefreshRateOverride => ResourceManager.GetString("TrayIconRefreshRateOverride", _culture)!;

    /// <summary>Looks up a localized string similar to Relative input.</summary>
    public static string TrayIconRelativeInputItem => ResourceManager.GetString("TrayIconRelativeInputItem", _culture)!;

    /// <summary>Looks up a localized string similar to Resume VM.</summary>
    public static string TrayIconResumeVmItem => ResourceManager.GetString("TrayIconResumeVmItem", _culture)!;

    /// <summary>Looks up a localized string similar to Revoke access token.</summary>
    public static string TrayIconRevokeAccessTokenItem => ResourceManager.GetString("TrayIconRevokeAccessTokenItem", _culture)!;

    /// <summary>Looks up a localized string similar to Revoke user credentials.</summary>
    public static string TrayIconRevokeUserCredentialsItem => ResourceManager.GetString("TrayIconRevokeUserCredentialsItem", _culture)!;

    /// <summary>Looks up a localized string similar to Send feedback.</summary>
    public static string TrayIconSendFeedbackItem => ResourceManager.GetString("TrayIconSendFeedbackItem", _culture)!;

    /// <summary>Looks up a localized string similar to Settings.</summary>
    public static string TrayIconSettingsItem => ResourceManager.GetString("TrayIconSettingsItem", _culture)!;

    /// <summary>Looks up a localized string similar to Show auth state.</summary>
    public static string TrayIconShowAuthStateItem => ResourceManager.GetString("TrayIconShowAuthStateItem", _culture)!;

    /// <summary>Looks up a localized string similar to Show build info.</summary>
    public static string TrayIconShowBuildInfoItem => ResourceManager.GetString("TrayIconShowBuildInfoItem", _culture)!;

    /// <summary>Looks up a localized string similar to Notification debug.</summary>
    public static string TrayIconShowNotificationDebugItem => ResourceManager.GetString("TrayIconShowNotificationDebugItem", _culture)!;

    /// <summary>Looks up a localized string similar to Games services debug.</summary>
    public static string TrayIconShowPgsDebugItem => ResourceManager.GetString("TrayIconShowPgsDebugItem", _culture)!;

    /// <summary>Looks up a localized string similar to Games services identity debug.</summary>
    public static string TrayIconShowPgsIdentityDebugItem => ResourceManager.GetString("TrayIconShowPgsIdentityDebugItem", _culture)!;

    /// <summary>Looks up a localized string similar to Sideload app from folder.</summary>
    public static string TrayIconSideloadAppFromDirectoryItem => ResourceManager.GetString("TrayIconSideloadAppFromDirectoryItem", _culture)!;

    /// <summary>Looks up a localized string similar to Start tracing.</summary>
    public static string TrayIconStartBsTracingItem => ResourceManager.GetString("TrayIconStartBsTracingItem", _culture)!;

    /// <summary>Looks up a localized string similar to Stop tracing.</summary>
    public static string TrayIconStopBsTracingItem => ResourceManager.GetString("TrayIconStopBsTracingItem", _culture)!;

    /// <summary>Looks up a localized string similar to Suspend VM.</summary>
    public static string TrayIconSuspendVmItem => ResourceManager.GetString("TrayIconSuspendVmItem", _culture)!;

    /// <summary>Looks up a localized string similar to Switch to preprod servers.</summary>
    public static string TrayIconSwitchToPreprodServersItem => ResourceManager.GetString("TrayIconSwitchToPreprodServersItem", _culture)!;

    /// <summary>Looks up a localized string similar to Switch to prod servers.</summary>
    public static string TrayIconSwitchToProdServersItem => ResourceManager.GetString("TrayIconSwitchToProdServersItem", _culture)!;

    /// <summary>Looks up a localized string similar to Third-party licenses.</summary>
    public static string TrayIconThirdPartyLicensesItem => ResourceManager.GetString("TrayIconThirdPartyLicensesItem", _culture)!;

    /// <summary>Looks up a localized string similar to Touchscreen input.</summary>
    public static string TrayIconTouchscreenInputItem => ResourceManager.GetString("TrayIconTouchscreenInputItem", _culture)!;

    /// <summary>Looks up a localized string similar to Turn off verbose logging.</summary>
    public static string TrayIconTurnOffVerboseLoggingItem => ResourceManager.GetString("TrayIconTurnOffVerboseLoggingItem", _culture)!;

    /// <summary>Looks up a localized string similar to Turn on verbose logging.</summary>
    public static string TrayIconTurnOnVerboseLoggingItem => ResourceManager.GetString("TrayIconTurnOnVerboseLoggingItem", _culture)!;

    /// <summary>Looks up a localized string similar to Validate game readiness.</summary>
    public static string TrayIconValidateGameReadinessItem => ResourceManager.GetString("TrayIconValidateGameReadinessItem", _culture)!;

    /// <summary>Looks up a localized string similar to Vulkan device override.</summary>
    public static string TrayIconVulkanDeviceOverrideItem => ResourceManager.GetString("TrayIconVulkanDeviceOverrideItem", _culture)!;

    /// <summary>Looks up a localized string similar to Vulkan implicit layers.</summary>
    public static string TrayIconVulkanInstanceImplicitLayersItem => ResourceManager.GetString("TrayIconVulkanInstanceImplicitLayersItem", _culture)!;

    /// <summary>Looks up a localized string similar to Something went wrong. Try again..</summary>
    public static string TryAgainErrorText => ResourceManager.GetString("TryAgainErrorText", _culture)!;

    /// <summary>Looks up a localized string similar to Turn off notifications for this game.</summary>
    public static string TurnOffAndroidNotificationForGameMenuItem => ResourceManager.GetString("TurnOffAndroidNotificationForGameMenuItem", _culture)!;

    /// <summary>Looks up a localized string similar to The app was set up for the Windows user {USERNAME}. Sign in to Windows as that user to use it..</summary>
    public static string UnsupportedUserText_v2025 => ResourceManager.GetString("UnsupportedUserText_v2025", _culture)!;

    /// <summary>Looks up a localized string similar to Unsupported Windows user.</summary>
    public static string UnsupportedUserTitle => ResourceManager.GetString("UnsupportedUserTitle", _culture)!;

    /// <summary>Looks up a localized string similar to Update your graphics drivers.</summary>
    public static string UpdateGraphicsDriversHeaderText => ResourceManager.GetString("UpdateGraphicsDriversHeaderText", _culture)!;

    /// <summary>Looks up a localized string similar to Update available.</summary>
    public static string VersionUpdateTitle => ResourceManager.GetString("VersionUpdateTitle", _culture)!;
}
