using Google.Hpe.Service.KiwiEmulator.AdvancedSettings;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.RuntimeSettings
{
    /// <summary>
    /// Settings of the service's runs, kept from one run to the next: choices made from the
    /// developer menus, the command line or a client request, such as the mouse input mode, the
    /// display, the graphics stack and the deep link to continue with once the user is signed in.
    /// </summary>
    public interface IRuntimeSettingsModule
    {
        /// <summary>
        /// The runtime settings that others observe: developer mode, mouse input mode and the
        /// continuation deep link.
        /// </summary>
        IStateObservable<RuntimeSettingsModuleState> ObservableRuntimeSettingsModuleState { get; }

        /// <summary>
        /// The deep link to open once the client is ready, or empty when there is none.
        /// </summary>
        string ContinuationDeepLink { get; set; }

        /// <summary>
        /// The package whose details page the client shows at startup, or empty.
        /// </summary>
        string ClientStartupDetailsPagePackageName { get; set; }

        /// <summary>
        /// Whether the client process logs verbosely.
        /// </summary>
        bool ClientLoggingVerbose { get; }

        /// <summary>
        /// The developer mode state, or null when developer mode is off.
        /// </summary>
        DeveloperModeState? DeveloperModeState { get; set; }

        /// <summary>
        /// How mouse input reaches Android.
        /// </summary>
        Google.Hpe.Service.V1.App.Types.MouseInputMode MouseInputMode { get; set; }

        /// <summary>
        /// The display ratio chosen for Android.
        /// </summary>
        KiwiVmDisplayState.Types.DisplayRatio DisplayRatio { get; set; }

        /// <summary>
        /// The display size chosen for Android.
        /// </summary>
        DisplaySize DisplaySize { get; set; }

        /// <summary>
        /// The refresh rate forced on the emulator, or null for none.
        /// </summary>
        uint? RefreshRateOverride { get; set; }

        /// <summary>
        /// The graphics stack forced on the emulator.
        /// </summary>
        RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode GraphicsStackOverrideMode { get; set; }

        /// <summary>
        /// The LUID of the GPU forced for Vulkan, or null for none.
        /// </summary>
        long? VulkanDeviceOverrideLuid { get; set; }

        /// <summary>
        /// The earliest time, in Unix milliseconds, at which the next security scan may run, or
        /// null when none is scheduled.
        /// </summary>
        long? EarliestSecurityScanTimestampMs { get; set; }

        /// <summary>
        /// The VM shape the user picked for footprint control, or <see cref="VmShape.Unknown"/>
        /// when none was.
        /// </summary>
        VmShape CurrentVmShape { get; }

        /// <summary>
        /// The vCPU count the picked VM shape gives on this host, or null when there is none.
        /// </summary>
        int? VcpuVmshape { get; }

        /// <summary>
        /// The guest memory cap in MB the picked VM shape gives on this host, or null when there
        /// is none.
        /// </summary>
        int? MaxmemVmshape { get; }

        /// <summary>
        /// Whether the named Vulkan instance layer is enabled.
        /// </summary>
        bool IsVulkanInstanceLayerEnabled(string layerName);

        /// <summary>
        /// The names of the implicit Vulkan instance layers enabled for the emulator.
        /// </summary>
        IEnumerable<string> GetEnabledImplicitInstanceLayers();

        /// <summary>
        /// Enables or disables the named Vulkan instance layer.
        /// </summary>
        void ChangeLayerUse(string layerName, bool enable);
    }
}
