using System;
using System.Collections.Generic;
using System.Linq;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.Util;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.KiwiEmulator
{
	/// <summary>
	/// Used to advertise a set of startup configuration has because inputs (hardware args) can arrive later
	/// </summary>
	partial interface IKiwiEmulatorConfiguration
	{
		/// <summary>
		/// Path to the emulator executable.
		/// </summary>
		string Executable { get; }

		/// <summary>
		/// The subcommand to pass to the emulator executable.
		/// </summary>
		string EmulatorSubcommand { get; }

		/// <summary>
		/// Base arguments to pass to the emulator executable on every launch.
		/// </summary>
		string EmulatorBaseArgs { get; }

		/// <summary>
		/// The absolute path to the emulator bios file.
		/// </summary>
		string Bios { get; }

		/// <summary>
		/// The unique serial number for the host device that will be passed to the emulator.
		/// </summary>
		string AvdSerialNumber { get; }

		/// <summary>
		/// The absolute path to the emulator log file.
		/// </summary>
		string LogFile { get; }

		/// <summary>
		/// The absolute path to the kernel emulator log file.
		/// </summary>
		string KernelLogFile { get; }

		/// <summary>
		/// The filesystem setting for the emulator drive.
		/// </summary>
		EmulatorDiskSetting RootFileSystem { get; }

		/// <summary>
		/// The filesystem setting for the metadata emulator drive.
		/// </summary>
		EmulatorDiskSetting MetadataFileSystem { get; }

		/// <summary>
		/// The filesystem setting for the misc emulator drive.
		/// </summary>
		EmulatorDiskSetting MiscFileSystem { get; }

		/// <summary>
		/// The filesystem setting for the ODM emulator drive.
		/// </summary>
		EmulatorDiskSetting OdmFileSystem { get; }

		/// <summary>
		/// The filesystem setting for the UserData emulator drive.
		/// </summary>
		EmulatorDiskSetting UserdataFileSystem { get; }
		/// <summary>
		/// Guest filesystem type chosen by the caller; when it is Ext4 the implementation also sets
		/// FstabSuffix to select the ext4-primary fstab.
		/// </summary>
		GuestFilesystemType PreferredFilesystemType { get; }

		/// <summary>
		/// The block device setting for the emulator drives.
		///
		/// Ordered set of block devices to register with the emulator for discovery in our guest agent setup. Additional
		/// information is required for each device, such as whether the device is a named partition (in the case of super) or
		/// a hardcoded path to the device (in the case of /data).
		/// </summary>
		EmulatorBlockDevices BlockDevices { get; }
		/// <summary>
		/// Virtual CPU count for the guest, or null when the performance settings supply none.
		/// </summary>
		int? CpuCount { get; }
		/// <summary>
		/// RamMb, InitialRamMb and RamChunkSizeMb are settable so that hardware arguments arriving
		/// after construction can fill them in; null means not yet known.
		/// </summary>
		int? RamMb { get; set; }
		int? InitialRamMb { get; set; }
		int? RamChunkSizeMb { get; set; }

		/// <summary>
		/// A loose-free memory limit.
		/// </summary>
		int MaxmemoryInMb { get; }

		/// <summary>
		/// Optional trace setup, settable after construction for the same reason as the RAM values.
		/// </summary>
		BsTraceConfiguration? BsTraceConfiguration { get; set; }
		/// <summary>
		/// Parsed from the emulator serial settings each time it is read, so callers receive a new
		/// list on every access.
		/// </summary>
		List<SerialSetting> SerialSettings { get; }
		string SerialLogFile { get; }
		EmulatorGraphicsSetting GraphicsSetting { get; }
		/// <summary>
		/// Whether guest text input goes through the host input method editor.
		/// </summary>
		bool EnableHostIme { get; }
		/// <summary>
		/// When true, the guest low-memory killer spares processes below
		/// LmkdLocalNeverKillThreshold.
		/// </summary>
		bool EnableLmkdLocalNeverKill { get; }
		int LmkdLocalNeverKillThreshold { get; }
		/// <summary>
		/// Extra command-line flags appended as they are, with no parsing.
		/// </summary>
		string AdditionalFlags { get; }
		/// <summary>
		/// Space-joined kernel and boot parameters handed to the guest.
		/// </summary>
		string GuestParameters { get; }
		/// <summary>
		/// Setting a value outside the supported range falls back to the configured default rather
		/// than throwing.
		/// </summary>
		uint RefreshRate { get; set; }
		/// <summary>
		/// Refresh rate computed at startup and used as the baseline when the overlay FPS cap
		/// setting is enabled.
		/// </summary>
		uint DefaultRefreshRate { get; }
		bool LogcatSerialEnabled { get; }
		string LogcatSerialFilter { get; }
		/// <summary>
		/// Pipe name the crash handler listens on; the emulator reports crashes to it.
		/// </summary>
		string CrashPipeName { get; }
		/// <summary>
		/// Session identifier in string form, shared with the emulator so its logs and crashes can
		/// be tied to this session.
		/// </summary>
		string SessionGuid { get; }
		EnvironmentVariableInfo EnvironmentVariables { get; }
		string Language { get; }
		string Region { get; }
		string LogsDirectory { get; }

		/// <summary>
		/// Created on first access; reading it has side effects such as crash annotations, and it
		/// owns resources released by Dispose.
		/// </summary>
		ProcessInvariantsConfiguration ProcessInvariantsConfiguration { get; }

		/// <summary>
		/// Gatekeeper stuff
		/// </summary>
		int VsockGatekeeperPort { get; }

		/// <summary>
		/// Keymaster
		/// </summary>
		int VsockKeymasterPort { get; }

		/// <summary>
		/// Uint64 handle (pointer to HANDLE) generated from Named Pipe that's been set up to connect
		/// the guest's secure_env service to the FakeTEE running on the host
		/// </summary>
		IntPtr SecureEnvPipeHandle { get; set; }

		/// <summary>
		/// A string in the arguments to pass to the emulator binary if there's a SecureEnvPipeHandle
		/// </summary>
		string SecureEnvPipeHandleArgs { get; set; }

		/// <summary>
		/// Port to use for the emulator IME forwarder.  Will default to 8023, but will resolve to a free port
		/// if that port can't be used for some reason.  Can be null if the emulator IME is disabled
		/// </summary>
		int? EmulatorImePort { get; }

		/// <summary>
		/// Emulator PStore configuration.
		/// </summary>
		PStoreConfiguration PStoreConfiguration { get; }

		// <summary>
		// The Audio HAL block count.
		// </summary>
		int AudioHalBlockCount { get; }

		// <summary>
		// The virtio sound message timeout in millisecond. 
		// </summary>
		int VirtioSoundMessageTimeoutMs { get; }

		/// <summary>
		/// Remaining members are experiment or policy flags read once at construction and fixed for
		/// the lifetime of the configuration.
		/// </summary>
		bool EnableAngleTextureMetrics { get; }
		/// <summary>
		/// Guest dirty page expiry, in hundredths of a second.
		/// </summary>
		long GuestDirtyExpireCentisecs { get; }
		long PrefetchIoDepth { get; }
		long PrefetchMaxFds { get; }
		string PrefetchMode { get; }
		bool EnableAsyncPersistWrites { get; }
		bool EnableSharpeningFilter { get; }

		/// <summary>
		/// Should multiple windows be creatable at the moment?
		/// </summary>
		bool EnableMultiWindow { get; }

		/// <summary>
		/// Maximum number of windows that will be enabled.
		/// </summary>
		int MaxNumberOfWindows { get; }

		/// <summary>
		/// Advanced controls experiment flags; the blocklist strings name packages excluded from
		/// the matching feature.
		/// </summary>
		bool EnableControlHintsOverlay { get; }
		bool EnableContextDetection { get; }
		bool EnableImprovedAimSensitivity { get; }
		string ImprovedAimSensitivityBlockedPackages { get; }
		bool EnableProvidedControlsReplacement { get; }
		string ProvidedControlsReplacementPackageBlocklist { get; }
		bool EnableVirtualWheel { get; }
		bool UseFallbackInputService { get; }
		bool UseDebugInputProvider { get; }
		bool EnableDevmodeSideloading { get; }
		/// <summary>
		/// Passed as an integer rather than a bool, so values other than 0 and 1 may be meaningful
		/// to the guest.
		/// </summary>
		int EnableMglru { get; }
		/// <summary>
		/// When true, the guest uses either StandardMinFreeKbytes or OptimizedMinFreeKbytes as its
		/// reserve.
		/// </summary>
		bool EnableMinFreeKbytes { get; }
		long StandardMinFreeKbytes { get; }
		long OptimizedMinFreeKbytes { get; }

		/// <summary>
		/// If this is true, Gte-crash-pti-disabled is true for detected crash.
		/// </summary>
		bool ForcePtiDisabled { get; }

		/// <summary>
		/// Whether to enable detailed fault logging
		/// </summary>
		bool EnableDetailedFaultLogging { get; }

		/// <summary>
		/// The absolute path to the log file for stdout from the emulator.
		/// </summary>
		string EmulatorStdoutLogFilePath { get; }

		/// <summary>
		/// The absolute path to the log file for stderr from the emulator.
		/// </summary>
		string EmulatorStderrLogFilePath { get; }

		/// <summary>
		/// The path to the snaphsot to import during launch of the emulator as part
		/// of the restore operation, or null if this is a normal launch operation
		/// </summary>
		string RestorePath { get; set; }

		/// <summary>
		/// The graphics composition mode used by the emulator.
		/// </summary>
		IKiwiEmulatorConfiguration.GraphicsComposition CompositionMode { get; }

		/// <summary>
		/// Whether the emulator should enable the D3DPresent.
		/// </summary>
		bool EnableD3DPresent { get; }

		/// <summary>
		/// Whether the emulator should launch guest with obb fix flag.
		/// </summary>
		bool EnableObbFix { get; }

		/// <summary>
		/// Whether the emulator should enable AEP for vulkan.
		/// </summary>
		bool EnableAepForVulkan { get; }

		/// <summary>
		/// Whether the emulator should disable extra submit fence.
		/// </summary>
		bool DisableExtraSubmitFence { get; }

		/// <summary>
		/// Whether the emulator should run kiwi_tombstoned
		/// </summary>
		bool EnableKiwiTombstoned { get; }

		/// <summary>
		/// Optional configuration to be used for guest Perfetto
		/// </summary>
		string PerfettoConfiguration { get; }

		/// <summary>
		/// Fstab suffix string that determines which fstab file will be used on boot.
		/// </summary>
		string FstabSuffix { get; }

		/// <summary>
		/// An experiment.
		/// </summary>
		bool EnableCameraSystemAvailability { get; }

		/// <summary>
		/// An experiment.
		/// </summary>
		bool EnableNativeFileBridge { get; }

		/// <summary>
		/// An experiment.
		/// </summary>
		bool EnableExt4LazyItableAndJournalInit { get; }

		/// <summary>
		/// Whether kiwi will enter a restricted mode on some low-end devices with weak GPUs.
		/// Enables adpf_prevention experiment on kiwi-side.
		/// </summary>
		bool DisableAdpf { get; }
	}
}
