/*
 * Defines the fixed set of entries for the tray icon menu, and each entry holds only its display
 * text, read from StringResources. Every static property returns one shared instance, built once
 * when the class is initialized, so code that handles a click can recognise an entry by comparing
 * references. The one exception is SwitchServerEnvironment, which builds a new instance on every
 * call and picks its text from the server mode passed in. The constructor is private, so no other
 * code can add entries; the set shown here is the whole set.
 */
using Google.Play.Games.Service.Resources;

namespace Google.Hpe.Service.TrayIcon
{
    /// <summary>
    /// Equality is not overridden here, so two items are equal only if they are the same object.
    /// Two items with identical Name text are still different items.
    /// </summary>
    public class TrayIconMenuItem
    {
        // Can't use enum struct pattern here because items need to take in params
        private TrayIconMenuItem(string name)
        {
            // The text is stored as given, with no null check. Only Home and Exit replace a null
            // resource value with an empty string before it gets here, so every other item passes
            // its resource value through unchanged.
            Name = name;
        }

        /// <summary>
        /// This is the only state an item carries. It is set once in the constructor and never
        /// changes afterwards, so the shared static instances can be handed out freely.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The label names the environment to switch to, which is the opposite of the current one.
        /// For example, passing true returns the "switch to prod" text, and passing false returns
        /// the "switch to preprod" text. Each call creates a fresh object, so a reference check
        /// against an earlier result is always false; compare Name instead, or rebuild the menu
        /// entry.
        /// </summary>
        public static TrayIconMenuItem SwitchServerEnvironment(bool usingPreprodServers)
        {
            return usingPreprodServers ? new TrayIconMenuItem(StringResources.TrayIconSwitchToProdServersItem)
                : new TrayIconMenuItem(StringResources.TrayIconSwitchToPreprodServersItem);
        }

        /// <summary>
        /// The null-coalescing operator guarantees this item a non-null Name, even if the resource
        /// lookup yields null.
        /// </summary>
        public static TrayIconMenuItem Home { get; } = new TrayIconMenuItem(StringResources.TrayIconHomeItem ?? "");

        /// <summary>
        /// Like every static property below, this is evaluated once during type initialization.
        /// Name keeps the string read at that moment, so a later change in the resource source does
        /// not update existing items.
        /// </summary>
        public static TrayIconMenuItem Library { get; } = new TrayIconMenuItem(StringResources.TrayIconLibraryItem);

        public static TrayIconMenuItem Settings { get; } = new TrayIconMenuItem(StringResources.TrayIconSettingsItem);

        public static TrayIconMenuItem ThirdPartyLicenses { get; } = new TrayIconMenuItem(StringResources.TrayIconThirdPartyLicensesItem);

        public static TrayIconMenuItem LaunchEmulator { get; } = new TrayIconMenuItem(StringResources.TrayIconLaunchEmulatorItem);

        public static TrayIconMenuItem SelfAudit { get; } = new TrayIconMenuItem(StringResources.TrayIconValidateGameReadinessItem);

        public static TrayIconMenuItem EditSettings { get; } = new TrayIconMenuItem(StringResources.TrayIconEditSettingsItem);

        public static TrayIconMenuItem PageFileSetting { get; } = new TrayIconMenuItem(StringResources.TrayIconPageFileSettingItem);

        public static TrayIconMenuItem GatherPerformanceTrace { get; } = new TrayIconMenuItem(StringResources.TrayIconGatherPerformanceTraceItem);

        /// <summary>
        /// Starting and stopping are two separate items rather than one toggle whose text changes.
        /// The caller decides which of the two to show.
        /// </summary>
        public static TrayIconMenuItem StartBsTracing { get; } = new TrayIconMenuItem(StringResources.TrayIconStartBsTracingItem);

        public static TrayIconMenuItem StopBsTracing { get; } = new TrayIconMenuItem(StringResources.TrayIconStopBsTracingItem);

        public static TrayIconMenuItem InstallApp { get; } = new TrayIconMenuItem(StringResources.TrayIconInstallAppItem);

        public static TrayIconMenuItem OpenDetailsPage { get; } =
            new TrayIconMenuItem(StringResources.TrayIconOpenDetailsPageItem);

        public static TrayIconMenuItem SideloadAppFromDirectory { get; } =
            new TrayIconMenuItem(StringResources.TrayIconSideloadAppFromDirectoryItem);

        public static TrayIconMenuItem LaunchApp { get; }
            = new TrayIconMenuItem(StringResources.TrayIconLaunchAppItem);

        /// <summary>
        /// The rate choices that follow use resource keys without the TrayIcon prefix, unlike most
        /// other items. Search for them under those shorter key names.
        /// </summary>
        public static TrayIconMenuItem RefreshRateOverride { get; }
            = new TrayIconMenuItem(StringResources.TrayIconRefreshRateOverride);

        public static TrayIconMenuItem RefreshRateDefault { get; }
            = new TrayIconMenuItem(StringResources.RefreshRateDefault);

        public static TrayIconMenuItem RefreshRate30 { get; }
            = new TrayIconMenuItem(StringResources.RefreshRate30);

        public static TrayIconMenuItem RefreshRate60 { get; }
            = new TrayIconMenuItem(StringResources.RefreshRate60);

        public static TrayIconMenuItem RefreshRate120 { get; }
            = new TrayIconMenuItem(StringResources.RefreshRate120);

        public static TrayIconMenuItem RefreshRate144 { get; }
            = new TrayIconMenuItem(StringResources.RefreshRate144);

        public static TrayIconMenuItem GraphicsSettings { get; }
            = new TrayIconMenuItem(StringResources.TrayIconGraphicsSettingsItem);

        /// <summary>
        /// Each graphics stack option is its own instance, so the click handler tells the options
        /// apart by reference.
        /// </summary>
        public static TrayIconMenuItem GraphicsStackSystemDefault { get; }
            = new TrayIconMenuItem(StringResources.TrayIconGraphicsStackSystemDefaultItem);

        public static TrayIconMenuItem GraphicsStackGuestAngleVulkan { get; }
            = new TrayIconMenuItem(StringResources.TrayIconGraphicsStackGuestAngleVulkanItem);

        public static TrayIconMenuItem GraphicsStackHostAngleD3D11 { get; }
            = new TrayIconMenuItem(StringResources.TrayIconGraphicsStackHostAngleD3D11Item);

        public static TrayIconMenuItem GraphicsStackGuestAngleNexus { get; }
            = new TrayIconMenuItem(StringResources.TrayIconGraphicsStackGuestAngleNexusItem);

        public static TrayIconMenuItem VulkanDeviceOverride { get; }
            = new TrayIconMenuItem(StringResources.TrayIconVulkanDeviceOverrideItem);

        public static TrayIconMenuItem VulkanInstanceImplicitLayers { get; }
            = new TrayIconMenuItem(StringResources.TrayIconVulkanInstanceImplicitLayersItem);

        /// <summary>
        /// Verbose logging is exposed as an on item and an off item, as with BS tracing, the
        /// developer options and ADB further down.
        /// </summary>
        public static TrayIconMenuItem TurnOnVerboseLogging { get; } =
            new TrayIconMenuItem(StringResources.TrayIconTurnOnVerboseLoggingItem);

        public static TrayIconMenuItem TurnOffVerboseLogging { get; } =
            new TrayIconMenuItem(StringResources.TrayIconTurnOffVerboseLoggingItem);

        public static TrayIconMenuItem PhenotypeFlagsDebug { get; } =
            new TrayIconMenuItem(StringResources.TrayIconPhenotypeFlagsDebugItem);

        public static TrayIconMenuItem ForcePhenotypeRefresh { get; } =
            new TrayIconMenuItem(StringResources.TrayIconForcePhenotypeRefreshItem);

        public static TrayIconMenuItem CollectSignals { get; } =
            new TrayIconMenuItem(StringResources.TrayIconCollectSignalsItem);

        public static TrayIconMenuItem ShowAuthState { get; } =
            new TrayIconMenuItem(StringResources.TrayIconShowAuthStateItem);

        public static TrayIconMenuItem RevokeAccessToken { get; } =
            new TrayIconMenuItem(StringResources.TrayIconRevokeAccessTokenItem);

        public static TrayIconMenuItem RevokeUserCredentials { get; } =
            new TrayIconMenuItem(StringResources.TrayIconRevokeUserCredentialsItem);

        public static TrayIconMenuItem AddExternalAccount { get; } =
            new TrayIconMenuItem(StringResources.TrayIconAddExternalAccountItem);

        public static TrayIconMenuItem ForceSignOut { get; } =
            new TrayIconMenuItem(StringResources.TrayIconForceSignOutItem);

        public static TrayIconMenuItem ShowBuildInfo { get; } =
            new TrayIconMenuItem(StringResources.TrayIconShowBuildInfoItem);

        /// <summary>
        /// This resource key is also used by ProductionDeveloperOptionsHeader further down. The two
        /// items therefore share the same Name text but are distinct objects, so code that
        /// separates them must compare references, not Name.
        /// </summary>
        public static TrayIconMenuItem DeveloperOptionsMenu { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDeveloperOptionsHeaderItem);

        public static TrayIconMenuItem DisplayRatioHeader { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDisplayRatioHeaderItem);

        public static TrayIconMenuItem DisplayRatio16By9 { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDisplayRatio16_9_Item);

        public static TrayIconMenuItem DisplayRatio16By10 { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDisplayRatio16_10_Item);

        public static TrayIconMenuItem DisplayRatio21By9 { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDisplayRatio21_9_Item);

        public static TrayIconMenuItem DisplayRatio3By2 { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDisplayRatio3_2_Item);

        /// <summary>
        /// The property name omits the ratio, but the resource key it reads is the 9:16 portrait
        /// string.
        /// </summary>
        public static TrayIconMenuItem DisplayRatioPortrait { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDisplayRatio9_16_Portait_Item);

        public static TrayIconMenuItem MouseInputModeHeader { get; } =
            new TrayIconMenuItem(StringResources.TrayIconMouseInputModeHeaderItem);

        public static TrayIconMenuItem RelativeInputItem { get; } =
            new TrayIconMenuItem(StringResources.TrayIconRelativeInputItem);

        public static TrayIconMenuItem KiwiInputItem { get; } =
            new TrayIconMenuItem(StringResources.TrayIconKiwiInputItem);

        public static TrayIconMenuItem TouchscreenInputItem { get; } =
            new TrayIconMenuItem(StringResources.TrayIconTouchscreenInputItem);

        public static TrayIconMenuItem CheckForUpdates { get; } =
            new TrayIconMenuItem(StringResources.TrayIconCheckForUpdatesItem);

        /// <summary>
        /// Like Home, Exit replaces a null resource value with an empty string, so its Name is
        /// never null.
        /// </summary>
        public static TrayIconMenuItem Exit { get; } = new TrayIconMenuItem(StringResources.TrayIconExitItem ?? "");

        public static TrayIconMenuItem SuspendVm { get; } = new TrayIconMenuItem(StringResources.TrayIconSuspendVmItem);

        public static TrayIconMenuItem ResumeVm { get; } = new TrayIconMenuItem(StringResources.TrayIconResumeVmItem);

        public static TrayIconMenuItem SendFeedback { get; } = new TrayIconMenuItem(StringResources.TrayIconSendFeedbackItem);

        public static TrayIconMenuItem ShowNotificationDebug { get; } =
            new TrayIconMenuItem(StringResources.TrayIconShowNotificationDebugItem);

        /// <summary>
        /// The property names use Gds while the resource keys they read use Pgs. Search by the key
        /// name when tracing the displayed text.
        /// </summary>
        public static TrayIconMenuItem ShowGdsDebug { get; } = new TrayIconMenuItem(StringResources.TrayIconShowPgsDebugItem);
        public static TrayIconMenuItem ShowGdsIdentityDebug { get; } = new TrayIconMenuItem(StringResources.TrayIconShowPgsIdentityDebugItem);

        public static TrayIconMenuItem InternalSettings { get; } =
            new TrayIconMenuItem(StringResources.TrayIconInternalSettingsItem);

        public static TrayIconMenuItem FootprintControls { get; } =
            new TrayIconMenuItem(StringResources.TrayIconFootprintControls);

        /// <summary>
        /// This header shows the same text as DeveloperOptionsMenu, because both read
        /// TrayIconDeveloperOptionsHeaderItem. It remains a separate instance, so placing one in a
        /// menu does not affect the other.
        /// </summary>
        public static TrayIconMenuItem ProductionDeveloperOptionsHeader { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDeveloperOptionsHeaderItem);

        /// <summary>
        /// Developer options on and off are separate items, and the caller chooses which one to
        /// display or check.
        /// </summary>
        public static TrayIconMenuItem DeveloperOptionsOn { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDeveloperOptionsOnItem);

        public static TrayIconMenuItem DeveloperOptionsOff { get; } =
            new TrayIconMenuItem(StringResources.TrayIconDeveloperOptionsOffItem);
        /// <summary>
        /// The ADB header and its on and off items each read their own resource key. AdbHeader's
        /// key has no Item suffix, unlike its two siblings.
        /// </summary>
        public static TrayIconMenuItem AdbHeader { get; } =
            new TrayIconMenuItem(StringResources.TrayIconAdbHeader);
        public static TrayIconMenuItem AdbOn { get; } =
            new TrayIconMenuItem(StringResources.TrayIconAdbOnItem);
        public static TrayIconMenuItem AdbOff { get; } =
            new TrayIconMenuItem(StringResources.TrayIconAdbOffItem);
    }
}
