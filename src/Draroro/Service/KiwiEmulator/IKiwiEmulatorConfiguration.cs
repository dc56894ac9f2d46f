using Google.Draroro.Scoping.Basic;
using Google.Draroro.Service.BsTrace;
using Google.Draroro.Service.Detection;
using Google.Draroro.Service.HardwareInfo;
using Google.Draroro.Service.KiwiEmulator.Pcs;
using Google.Draroro.Service.Shared.AppLibrary;
using Google.Draroro.Service.V1;
using Google.Play.Games.Shared.Commands;
using System.Linq;

namespace Google.Draroro.Service.KiwiEmulator
{
    /// <summary>
    /// Provides an abstraction layer to represent emulator device disk settings.
    /// Enables unit testing of KiwiEmulatorComponent without actual emulator disk details.
    /// </summary>
    internal interface IKiwiEmulatorConfiguration : System.IDisposable
    {
        /// <summary>
        /// Full path to the emulator executable.
        /// </summary>
        string Executable { get; }

        /// <summary>
        /// Subcommand for the emulator executable.
        /// </summary>
        string EmulatorSubcommand { get; }

        /// <summary>
        /// Set of emulator command options passed to all emulator instances.
        /// </summary>
        string EmulatorBaseArgs { get; }

        /// <summary>
        /// Full path to the firmware ROM for the emulator's Firmware flash chip.
        /// </summary>
        string Bios { get; }

        /// <summary>
        /// The setting for the guest root file system image.
        /// </summary>
        EmulatorDiskSetting RootFileSystem { get; }

        /// <summary>
        /// The setting for the guest metadata partition file system image.
        /// </summary>
        EmulatorDiskSetting MetadataFileSystem { get; }

        /// <summary>
        /// The setting for the guest misc partition file system image.
        /// </summary>
        EmulatorDiskSetting MiscFileSystem { get; }

        /// <summary>
        /// The setting for the guest odm partition file system image.
        /// </summary>
        EmulatorDiskSetting OdmFileSystem { get; }

        /// <summary>
        /// The setting for the guest userdata file system image.
        /// </summary>
        EmulatorDiskSetting UserdataFileSystem { get; }

        /// <summary>
        /// The preferred guest file system type.
        /// </summary>
        Google.Play.Games.Metrics.GuestFilesystemType PreferredFilesystemType { get; }

        /// <summary>
        /// The emulator block devices.
        /// </summary>
        EmulatorBlockDevices BlockDevices { get; }

        /// <summary>
        /// The AVD device serial number without the emulator prefix "emulator-".
        /// </summary>
        string AvdSerialNumber { get; }

        /// <summary>
        /// Refresh rate in Hz of the emulator's display.
        /// </summary>
        uint RefreshRate { get; }

        /// <summary>
        /// Default refresh rate in Hz of the emulator's display.
        /// </summary>
        uint DefaultRefreshRate { get; }

        /// <summary>
        /// Directory in which emulator log files are written/read.
        /// </summary>
        string LogsDirectory { get; }

        /// <summary>
        /// Log file path.
        /// </summary>
        string LogFile { get; }

        /// <summary>
        /// Kernel log file path.
        /// </summary>
        string KernelLogFile { get; }

        /// <summary>
        /// The number of guest CPU cores.
        /// </summary>
        int? CpuCount { get; }

        /// <summary>
        /// The amount of RAM (in MB) to allocate to the emulator.
        /// </summary>
        int? RamMb { get; set; }

        /// <summary>
        /// The initial amount of RAM (in MB) to allocate to the emulator, when using dynamic memory management
        /// </summary>
        int? InitialRamMb { get; set; }

        /// <summary>
        /// The chunksize (in MB) for adding and removing RAM for the emulator. Setting this as null disables dynamic RAM management.
        /// </summary>
        int? RamChunkSizeMb { get; set; }

        /// <summary>
        /// The serial settings for the emulator.
        /// </summary>
        System.Collections.Generic.List<SerialSetting> SerialSettings { get; }

        /// <summary>
        /// The log file for all (optionally) guest serial output.
        /// </summary>
        string SerialLogFile { get; }

        /// <summary>
        /// The display configuration for the emulator.
        /// </summary>
        EmulatorGraphicsSetting GraphicsSetting { get; }

        /// <summary>
        /// Whether or not IME is enabled for direct user text input.
        /// </summary>
        bool EnableHostIme { get; }

        /// <summary>
        /// The additional flags to be appended to the emulator executable.
        /// </summary>
        string AdditionalFlags { get; }

        /// <summary>
        /// A subset of the Cloud deployment.xml containing guest configuration.
        /// </summary>
        string GuestParameters { get; }

        /// <summary>
        /// Whether or not the Android serial output should be enabled for bsserver logs.
        /// </summary>
        bool LogcatSerialEnabled { get; }

        /// <summary>
        /// The filter expression string for Android Logcat. Ignored if LogcatSerialEnabled is set to false.
        /// </summary>
        string LogcatSerialFilter { get; }

        /// <summary>
        /// The pipe name which the emulator will use to communicate crash reporting during startup.
        /// </summary>
        string CrashPipeName { get; }

        /// <summary>
        /// Unique ID for the emulator session.
        /// </summary>
        string SessionGuid { get; }

        /// <summary>
        /// Env variable setup.
        /// </summary>
        EnvironmentVariableInfo EnvironmentVariables { get; }

        /// <summary>
        /// The emulator system language code.
        /// </summary>
        string Language { get; }

        /// <summary>
        /// The emulator system region code.
        /// </summary>
        string Region { get; }

        /// <summary>
        /// The process invariants settings for all emulator process starts.
        /// </summary>
        ProcessInvariantsConfiguration ProcessInvariantsConfiguration { get; }

        /// <summary>
        /// The bsTrace connection configuration settings.
        /// </summary>
        BsTraceConfiguration? BsTraceConfiguration { get; set; }

        /// <summary>
        /// The emulator vsock gatekeeper port. This value will be used as a suffix in C:\ProgramData\BrilaLixGPv5\Config\qemu_ports_kiwi.conf
        /// </summary>
        int VsockGatekeeperPort { get; }

        /// <summary>
        /// The emulator vsock keymaster port. This value will be used as a suffix in C:\ProgramData\BrilaLixGPv5\Config\qemu_ports_kiwi.conf
        /// </summary>
        int VsockKeymasterPort { get; }

        /// <summary>
        /// The pipe handle for the secure environment.
        /// </summary>
        nint SecureEnvPipeHandle { get; set; }

        /// <summary>
        /// Arguments to pass to the Android guest through bootparams.txt, which determine the pipe handle where the secure environment is running.
        /// </summary>
        string SecureEnvPipeHandleArgs { get; set; }

        /// <summary>
        /// The new port number of the emulator (exposing tcp 5039) used for specific APIs, null if it should default to the passed in -emu_discovery_port.
        /// </summary>
        int? EmulatorImePort { get; }

        /// <summary>
        /// The plstore configuration settings.
        /// </summary>
        PStoreConfiguration PStoreConfiguration { get; }

        /// <summary>
        /// Number of audio HAL buffer blocks
        /// </summary>
        int AudioHalBlockCount { get; }

        /// <summary>
        /// VirtioSound Tx/Rx message timeout in milliseconds.
        /// </summary>
        int VirtioSoundMessageTimeoutMs { get; }

        /// <summary>
        /// Whether angle textures logging is enabled or not.
        /// </summary>
        bool EnableAngleTextureMetrics { get; }

        /// <summary>
        /// Target emulator stdout log file path.
        /// </summary>
        string EmulatorStdoutLogFilePath { get; }

        /// <summary>
        /// Target emulator stderr log file path.
        /// </summary>
        string EmulatorStderrLogFilePath { get; }

        /// <summary>
        /// The guest kernel dirty page expiration time, in centiseconds.
        /// </summary>
        long GuestDirtyExpireCentisecs { get; }

        /// <summary>
        /// Full path to the vm restore directory.
        /// This module sets this value. It is an output parameter in the service api.
        /// </summary>
        string RestorePath { get; set; }

        /// <summary>
        /// Limit of simultaneous I/O prefetching jobs being scheduled.
        /// </summary>
        long PrefetchIoDepth { get; }

        /// <summary>
        /// Limit of prefetching job's cache in terms of number of open FDs.
        /// </summary>
        long PrefetchMaxFds { get; }

        /// <summary>
        /// Prefetching mode.
        /// </summary>
        string PrefetchMode { get; }

        /// <summary>
        /// Enable asynchronous writes to persist storage.
        /// </summary>
        bool EnableAsyncPersistWrites { get; }

        /// <summary>
        /// Enable the std_min_free_kbytes parameter in the guest kernel.
        /// </summary>
        public bool EnableMinFreeKbytes { get; }

        /// <summary>
        /// Value of the std_min_free_kbytes parameter in the guest kernel.
        /// </summary>
        public long StandardMinFreeKbytes { get; }

        /// <summary>
        /// Value of the optimized std_min_free_kbytes parameter in the guest kernel.
        /// </summary>
        public long OptimizedMinFreeKbytes { get; }

        /// <summary>
        /// Enable multi window ui support for rich experience.
        /// </summary>
        bool EnableMultiWindow { get; }

        /// <summary>
        /// Config to specify maximum number of multi windows that a client can use at any time.
        /// </summary>
        int MaxNumberOfWindows { get; }

        /// <summary>
        /// Disable PTI in the guest.
        /// </summary>
        bool ForcePtiDisabled { get; }

        /// <summary>
        /// To enable anaylysing memory faults.
        /// </summary>
        bool EnableDetailedFaultLogging { get; }

        /// <summary>
        /// To control the enablement of Touch controls overlay.
        /// </summary>
        bool EnableControlHintsOverlay { get; }

        /// <summary>
        /// To control the enablement of Context Detection.
        /// </summary>
        bool EnableContextDetection { get; }

        /// <summary>
        /// To enable Improved aim sensitivy.
        /// </summary>
        bool EnableImprovedAimSensitivity { get; }

        /// <summary>
        /// Apps that need to be blocked from auto-suggest.
        /// </summary>
        string ImprovedAimSensitivityBlockedPackages { get; }


        /// <summary>
        /// To enable Provided Controls Replacement.
        /// </summary>
        bool EnableProvidedControlsReplacement { get; }

        /// <summary>
        /// To enable Virtual Wheel.
        /// </summary>
        bool EnableVirtualWheel { get; }

        /// <summary>
        /// Packages that should block the replacement from happening.
        /// </summary>
        string ProvidedControlsReplacementPackageBlocklist { get; }

        /// <summary>
        /// Whether to use game mode with fallback input service.
        /// </summary>
        bool UseFallbackInputService { get; }

        /// <summary>
        /// Use new Debugger support for input controls.
        /// </summary>
        bool UseDebugInputProvider { get; }

        /// <summary>
        /// Enable devmode sideloading. TV demo only.
        /// </summary>
        bool EnableDevmodeSideloading { get; }

        /// <summary>
        /// Enable multi-gen lru support.
        /// </summary>
        int EnableMglru { get; }

        /// <summary>
        /// value to control the fix for obb files.
        /// </summary>
        bool EnableObbFix { get; }

        /// <summary>
        /// Enable AEP for Vulkan.
        /// </summary>
        bool EnableAepForVulkan { get; }

        /// <summary>
        /// Avoid double signaling for Vulkan fences.
        /// </summary>
        bool DisableExtraSubmitFence { get; }

        /// <summary>
        /// Defines graphics composition mode Host or Client side.
        /// </summary>
        IKiwiEmulatorConfiguration.GraphicsComposition CompositionMode { get; }

        /// <summary>
        /// Native D3D window mode.
        /// </summary>
        bool EnableD3DPresent { get; }

        /// <summary>
        /// Gets whether Kiwi tombstoned is enabled.
        /// </summary>
        bool EnableKiwiTombstoned { get; }

        /// <summary>
        /// Enables the local never kill feature to mark processes that should not be killed by lmkd.
        /// </summary>
        bool EnableLmkdLocalNeverKill { get; }

        /// <summary>
        /// Localnevkill kills the process if the free mem is below the threshold.
        /// </summary>
        int LmkdLocalNeverKillThreshold { get; }

        /// <summary>
        /// Keeps the default Perfetto configuration
        /// </summary>
        string PerfettoConfiguration { get; }

        /// <summary>
        /// overrides the suffix for fstab.ranchu file
        /// </summary>
        public string FstabSuffix { get; }

        /// <summary>
        /// Enable sharpening filter.
        /// </summary>
        bool EnableSharpeningFilter { get; }

        /// <summary>
        /// Enable camera system availability.
        /// </summary>
        bool EnableCameraSystemAvailability { get; }

        /// <summary>
        /// Enable native file bridge for copying NTFS paths to Android and adding them to the media aggregator.
        /// </summary>
        bool EnableNativeFileBridge { get; }

        /// <summary>
        /// Enable the lazy initialization for the inoeds and journal in ext4
        /// </summary>
        bool EnableExt4LazyItableAndJournalInit {get;}

        /// <summary>
        /// The value of maxmemory that is passed to the guest kernel
        /// </summary>
        int MaxmemoryInMb { get; }

        /// <summary>
        /// To disable ADPF.
        /// </summary>
        bool DisableAdpf { get; }

        /// <summary>
        /// Graphics composition modes.
        /// </summary>
        public enum GraphicsComposition
        {
            /// <summary>No composition mode specified.</summary>
            Unspecified = 0,

            /// <summary>Composition happens on the host side.</summary>
            Host = 1,

            /// <summary>Composition happens on the client side.</summary>
            Client = 2,
        }
    }
}
