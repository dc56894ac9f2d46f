/*
 * Builds the settings used to launch the emulator from experiment flags, hardware data, user-data
 * state and stored emulator settings. CreateAndInitializeAsync awaits the graphics setting, builds
 * a PerformanceSettingsAdapter, fetches an ODM disk only for Nexus graphics, and passes everything
 * to the private constructor. The constructor copies flag values, builds the guest kernel
 * parameter string, creates the disk settings and the ordered block-device list, and defers
 * multi-window and process-invariant work to Lazy values. Many properties read
 * EmulatorSettings.Default or an injected module on every access instead of caching. Dispose
 * releases the block devices, and the process invariants only if they were ever built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Service.Nexus;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.UserData;
using Google.Hpe.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using static Google.Hpe.Service.KiwiEmulator.IKiwiEmulatorConfiguration;
using static Google.Hpe.Shared.V1.ExperimentFlagSnapshot.Types.Features.Types;

namespace Google.Hpe.Service.KiwiEmulator
{
	/// <summary>
	/// Contains the configuration needed for launching an emulator
	/// </summary>
	class KiwiEmulatorConfiguration : IKiwiEmulatorConfiguration, IDisposable
	{
		/// <summary>
		/// Kept so that Language, Region and several log paths are read from the module at each
		/// access rather than fixed at construction.
		/// </summary>
		private readonly ISystemSettingsModule _systemSettingsModuleRef;
		/// <summary>
		/// Kept so AvdSerialNumber reads the current user-data state on each get, while disk image
		/// paths are captured once in the constructor.
		/// </summary>
		private readonly IUserDataModule _userDataModuleRef;
		private readonly ILogDirectory _logDirectory;
		/// <summary>
		/// Lazy so that GPU crash annotations and ProcessInvariantsConfiguration.Create run only on
		/// first access; Dispose relies on IsValueCreated to avoid triggering this.
		/// </summary>
		private readonly Lazy<ProcessInvariantsConfiguration> _processInvariantsConfiguration;
		private readonly IBattlestarEnvironment _battlestarEnvironment;
		/// <summary>
		/// Evaluated on first read of EnableMultiWindow; the crash annotation it writes is
		/// therefore recorded at most once.
		/// </summary>
		private readonly Lazy<bool> _enableMultiWindow;
		/// <summary>
		/// Depends on _enableMultiWindow, so reading MaxNumberOfWindows first also forces the
		/// multi-window decision and its annotation.
		/// </summary>
		private readonly Lazy<int> _maxNumberOfWindows;
		/// <summary>
		/// Inclusive bounds checked by the RefreshRate setter; any value outside them is replaced
		/// with the stored default.
		/// </summary>
		private const int RefreshRateMin = 30;
		private const int RefreshRateMax = 1000;
		private uint _refreshRate;
		private static readonly Logger _log = Logger.ForEnclosingType();
		/// <summary>
		/// Fixed virtio sound message timeout copied into VirtioSoundMessageTimeoutMs; no flag
		/// overrides it.
		/// </summary>
		private static readonly int _defaultVirtioSndMessageTimeoutMs = 5000;

		/// <summary>
		/// Constructor.
		/// </summary>
		internal KiwiEmulatorConfiguration()
		{
		}

		/// <summary>
		/// Async factory: the graphics setting and ODM disk need awaits, which the constructor
		/// cannot do, so both are resolved here and passed in already computed.
		/// </summary>
		public static async Task<KiwiEmulatorConfiguration> CreateAndInitializeAsync(
			ISystemSettingsModule systemSettingsModuleRef,
			IHardwareProvider hardwareProvider,
			IUserDataModule userDataModuleRef,
			GuestFilesystemType preferredFilesystemType,
			IRuntimeSettingsModule runtimeSettingsModuleRef,
			ISystemCompatibilityModule systemCompatibilityModuleRef,
			IBssCrashReporter crashReporter,
			IGraphicsSettingsAdapter graphicsSettingsAdapter,
			ILogDirectory logDirectory,
			IMultiWindowFlags multiWindowFlags,
			ExperimentFlagSnapshot experimentFlagSnapshot,
			IEmulatorFeaturePolicy emulatorFeaturePolicy,
			IEmulatorBlockDeviceAdapter emulatorBlockDeviceAdapter,
			IBattlestarEnvironment battlestarEnvironment,
			INexusOdmModule nexusOdmModule,
			IRecorderState recorderState,
			bool forcePtiDisabled,
			bool enableDetailedFaultLogging)
		{
			// fill in mandatory attributes first and then pass in required fields into private constructor
			var graphicsSetting = await graphicsSettingsAdapter.GetGraphicsSettingAsync(experimentFlagSnapshot.Features.KiwiEmulatorFeature,
				experimentFlagSnapshot.Features.NexusFeature, experimentFlagSnapshot.Features.GfxstreamPerformanceFeature).ConfigureAwait(false);
			// A positive MaximumCpuCount flag caps the vCPU budget; zero or negative falls back to
			// the host's logical cores. Example: flag 4 on an 8-core host gives 4, flag 0 gives 8.
			// When the graphics API is not Nexus the ODM argument is null, so no odm block device
			// is added later.
			var performanceSettingsAdapter = new PerformanceSettingsAdapter(
					experimentFlagSnapshot.Features.KiwiEmulatorFeature.MaximumCpuCount is > 0 and var maxCpus ? maxCpus : hardwareProvider.LogicalCoreCount,
					"", hardwareProvider, runtimeSettingsModuleRef, systemCompatibilityModuleRef, experimentFlagSnapshot);

			// The ODM disk comes from the Nexus ODM module, while composition mode and D3D
			// present come from the flags, so the private constructor itself never
			// consults those sources for them.
			return new KiwiEmulatorConfiguration(
				systemSettingsModuleRef,
				hardwareProvider,
				userDataModuleRef,
				preferredFilesystemType,
				crashReporter,
				logDirectory,
				multiWindowFlags,
				experimentFlagSnapshot,
				performanceSettingsAdapter,
				graphicsSetting,
				emulatorFeaturePolicy,
				graphicsSetting.GraphicsStackSelectionInfo.GraphicsApiType == GraphicsApiType.Nexus
					? await nexusOdmModule.GetEmulatorDiskSettingAsync(graphicsSetting.RequestedGpu) : null,
				battlestarEnvironment,
				recorderState,
				forcePtiDisabled,
				enableDetailedFaultLogging,
				experimentFlagSnapshot.Features.NexusFeature.EnableHostComposition ? GraphicsComposition.Host : GraphicsComposition.Unspecified,
				experimentFlagSnapshot.Features.KiwiEmulatorFeature.EnableD3DPresent);
		}

		/// <summary>
		/// Releases owned resources; the configuration must not be used afterwards since
		/// BlockDevices and possibly the process invariants are disposed.
		/// </summary>
		public void Dispose()
		{
			// Reading Value here would run the lazy factory, updating crash annotations and
			// creating an object only to dispose it.
			if (_processInvariantsConfiguration.IsValueCreated)
			{
				_processInvariantsConfiguration.Value.Dispose();
			}

			// Created in every constructor run, so it is non-null after construction.
			BlockDevices.Dispose();
		}

		/// <summary>
		/// Runs all synchronous setup; assignment order matters where later steps read earlier
		/// properties, such as GraphicsSetting in the lazies and RootFileSystem in the block-device
		/// list.
		/// </summary>
		private KiwiEmulatorConfiguration(
			ISystemSettingsModule systemSettingsModuleRef,
			IHardwareProvider hardwareProvider,
			IUserDataModule userDataModuleRef,
			GuestFilesystemType preferredFilesystemType,
			IBssCrashReporter crashReporter,
			ILogDirectory logDirectory,
			IMultiWindowFlags multiWindowFlags,
			ExperimentFlagSnapshot experimentFlagSnapshot,
			IPerformanceSettingsAdapter performanceSettingsAdapter,
			EmulatorGraphicsSetting graphicsSetting,
			IEmulatorFeaturePolicy emulatorFeaturePolicy,
			EmulatorDiskSetting odmFileSystem,
			IBattlestarEnvironment battlestarEnvironment,
			IRecorderState recorderState,
			bool forcePtiDisabled,
			bool enableDetailedFaultLogging,
			GraphicsComposition compositionMode,
			bool enableD3DPresent)
		{
			// Local aliases for the flag sub-messages read repeatedly below.
			var features = experimentFlagSnapshot.Features;
			var kiwiEmulatorFeatures = features.KiwiEmulatorFeature;
			var advancedControlsFeature = features.AdvancedControlsFeature;
			var sidebarFeature = features.SidebarFeature;
			var developerModeFeature = features.DeveloperModeFeature;
			var gpuMetricsFeature = features.GpuMetricsFeature;
			var multiWindowFeature = features.MultiWindowFeature;
			var dynamicFpsCapFeature = features.DynamicFpsCapFeature;
			var kiwiTombstonedFeature = features.KiwiTombstonedFeature;
			var deblurringFeature = features.DeblurringFeature;
			var kiwiHardwareFeature = features.KiwiEmulatorUnsupportedHardwareFeature;
			_systemSettingsModuleRef = Require.NotNull(systemSettingsModuleRef);
			_userDataModuleRef = Require.NotNull(userDataModuleRef);
			_logDirectory = Require.NotNull(logDirectory);
			_battlestarEnvironment = Require.NotNull(battlestarEnvironment);

			PreferredFilesystemType = preferredFilesystemType;

			GraphicsSetting = graphicsSetting;

			var performanceAdapter = Require.NotNull(performanceSettingsAdapter);

			MaxmemoryInMb = performanceAdapter.Maxmemory;
			// Snapshot taken once; the disk image paths below come from this state and do not
			// follow later state changes.
			var userDataModuleState = _userDataModuleRef.ObservableUserDataModuleState.GetCurrentState();

			SessionGuid = systemSettingsModuleRef.SessionGuid.ToString();

			CrashPipeName = crashReporter.CrashHandlerPipeName;

			_log.Debug($"assigning CpuCount.");
			// The same adapter value is also written to the crash annotation below, so the two
			// stay consistent.
			CpuCount = performanceSettingsAdapter.CpuCount;
			crashReporter.UpdateAnnotation("guest_vcpus", performanceSettingsAdapter.CpuCount.ToString());

			_log.Debug($"assigning EnableHostIme.");
			EnableHostIme = kiwiEmulatorFeatures.EnableHostImeIntegration;

			_log.Debug($"assigning DefaultRefreshRate.");
			// The boolean argument distinguishes this default computation from the one used for
			// RefreshRate when the overlay FPS cap is off.
			DefaultRefreshRate = performanceSettingsAdapter.GetRefreshRate(EmulatorSettings.Default.EmulatorRefreshRate,
				true);

			_log.Debug($"assigning RefreshRate.");
			// Assigned through the setter, so the result is clamped: a computed 20 or 1200 becomes
			// the stored default refresh rate, while 60 is kept. With the overlay FPS cap on, the
			// initial rate equals the default.
			RefreshRate = dynamicFpsCapFeature.EnableOverlayFpsCapSetting
				? DefaultRefreshRate
				: performanceSettingsAdapter.GetRefreshRate(EmulatorSettings.Default.EmulatorRefreshRate, false);

			_log.Debug($"assigning AudioHalBlockCount.");
			AudioHalBlockCount = performanceSettingsAdapter.AudioHalBlockCount;

			// Set virtio_sound msg timeout to 5000ms.
			_log.Debug($"assigning VirtioSoundMessageTimeoutMs.");
			VirtioSoundMessageTimeoutMs = _defaultVirtioSndMessageTimeoutMs;

			_log.Debug($"assigning EnableAudioCapture.");

			_log.Debug($"assigning EnableAngleTextureMetrics.");
			EnableAngleTextureMetrics = gpuMetricsFeature.AngleTextureMetrics;

			// Though emulator is the legacy code base, these params are being used by KiwiEmulator.
			// Hence, they are defined in KiwiEmulatorConfiguration.
			_log.Debug($"assigning GuestDirtyExpireCentisecs.");
			GuestDirtyExpireCentisecs = kiwiEmulatorFeatures.GuestDirtyExpireCentisecs;

			_log.Debug($"assigning PrefetchIoDepth.");
			PrefetchIoDepth = kiwiEmulatorFeatures.PrefetchIoDepth;

			_log.Debug($"assigning PrefetchMaxFds.");
			PrefetchMaxFds = kiwiEmulatorFeatures.PrefetchMaxFds;

			_log.Debug($"assigning PrefetchMode.");
			PrefetchMode = kiwiEmulatorFeatures.PrefetchMode;

			_log.Debug($"assigning EnableAsyncPersistWrites.");
			EnableAsyncPersistWrites = kiwiEmulatorFeatures.EnableAsyncPersistWrites;

			_log.Debug($"assigning EnableMinFreeKbytes.");
			EnableMinFreeKbytes = kiwiEmulatorFeatures.EnableMinFreeKbytes;

			_log.Debug($"assigning StandardMinFreeKbytes.");
			StandardMinFreeKbytes = kiwiEmulatorFeatures.StandardMinFreeKbytes;

			_log.Debug($"assigning OptimizedMinFreeKbytes.");
			OptimizedMinFreeKbytes = kiwiEmulatorFeatures.OptimizedMinFreeKbytes;
			
			_log.Debug($"assigning EnableMglru.");
			EnableMglru = kiwiEmulatorFeatures.EnableMglru;

			_log.Debug($"assigning DisableAdpf.");
			DisableAdpf = kiwiEmulatorFeatures.DisableAdpf;

			_log.Debug($"assigning EnableSharpeningFilter.");
			// Vulkan experiment is used for now because SurfaceStackEmulatorConfigurationProvider enables filter when graphics api type contains vulkan
			EnableSharpeningFilter = deblurringFeature.DeblurringFilterEnabled &&
				graphicsSetting.GraphicsStackSelectionInfo.GraphicsApiType ==
				GraphicsApiType.GraphicsApiTypeVulkanFuchsiaNativePcVirtioGpu;

			var nonNullMultiWindowFlags = Require.NotNull(multiWindowFlags);

			// Reads the GraphicsSetting property, already assigned above, and records the result
			// as a lowercase "true" or "false" crash annotation.
			_enableMultiWindow = new Lazy<bool>(() =>
			{
				_log.Debug($"assigning EnableMultiWindow.");
				var result = nonNullMultiWindowFlags
					.IsMultiWindowEnabled(multiWindowFeature, GraphicsSetting.GraphicsStackSelectionInfo.GraphicsApiType);
				crashReporter.UpdateAnnotation("is_multi_window_enabled", result.ToString().ToLower());
				return result;
			});

			// One window when multi-window is off; otherwise the flag's MaxNumWindows plus one.
			// Example: MaxNumWindows 3 yields 4.
			_maxNumberOfWindows = new Lazy<int>(() =>
			{
				_log.Debug($"assigning MaxNumberOfWindows.");
				if (!EnableMultiWindow)
					return 1;
				return multiWindowFeature.MaxNumWindows + 1;
			});

			_log.Debug($"assigning EnableControlHintsOverlay.");
			EnableControlHintsOverlay = advancedControlsFeature.EnableControlHintsOverlay;

			_log.Debug($"assigning EnableContextDetection.");
			EnableContextDetection = advancedControlsFeature.EnableContextDetection;

			_log.Debug($"assigning EnableImprovedAimSensitivity.");
			EnableImprovedAimSensitivity = advancedControlsFeature.EnableImprovedAimSensitivity;
			_log.Debug($"assigning ImprovedAimSensitivityBlockedPackages.");
			ImprovedAimSensitivityBlockedPackages = advancedControlsFeature.ImprovedAimSensitivityPackageBlocklist;

			_log.Debug($"assigning EnableProvidedControlsReplacement.");
			EnableProvidedControlsReplacement = advancedControlsFeature.EnableProvidedControlsReplacement;
			_log.Debug($"assigning ProvidedControlsReplacementPackageBlocklist.");
			ProvidedControlsReplacementPackageBlocklist =
				advancedControlsFeature.ProvidedControlsReplacementPackageBlocklist;

			_log.Debug($"assigning EnableVirtualWheel.");
			EnableVirtualWheel = advancedControlsFeature.EnableVirtualWheel;

			_log.Debug($"assigning UseFallbackInputService.");
			UseFallbackInputService = advancedControlsFeature.UseFallbackInputService;

			_log.Debug($"assigning UseDebugInputProvider.");
			UseDebugInputProvider = advancedControlsFeature.UseDebugInputProvider;

			_log.Debug($"assigning EnableDevmodeSideloading.");
			EnableDevmodeSideloading = developerModeFeature.EnableDevmodeSideloading;

			_log.Debug($"assigning EnableKiwiTombstoned.");
			EnableKiwiTombstoned = kiwiTombstonedFeature.EnableKiwiTombstoned;

			_log.Debug($"assigning GuestParameters.");

			_log.Debug($"assigning LMKD settings.");
			// Produces the LMKD portion of the kernel command line, joined into GuestParameters
			// below.
			var lmkdParameters = LmkdSettings.GetLmkdGuestParameters(
				experimentFlagSnapshot.Features.LmkdFeature);

			EnableObbFix = experimentFlagSnapshot.Features.PcsFeature.EnableObbFix;

			EnableAepForVulkan = kiwiEmulatorFeatures.EnableAepForVulkan;

			EnableCameraSystemAvailability = kiwiHardwareFeature.EnableCameraSystemAvailability;

			EnableNativeFileBridge = kiwiEmulatorFeatures.EnableNativeFileBridge;

			EnableExt4LazyItableAndJournalInit = experimentFlagSnapshot.Features.GuestFilesystemManagementFeature
				.EnableExt4LazyItableAndJournalInit;

			DisableExtraSubmitFence = kiwiEmulatorFeatures.DisableExtraSubmitFence;

			// Decided from the feature policy and hardware, then passed to the guest as a 1/0 boot
			// property.
			var emulatorShouldRunHoudini = emulatorFeaturePolicy.IsHoudiniEnabled(hardwareProvider);

			// Space-joined in a fixed order: performance parameters, graphics kernel parameters,
			// the Houdini flag, then LMKD parameters. An empty piece still contributes a
			// separator, e.g. an empty LMKD string leaves a trailing space.
			GuestParameters = string.Join(separator: " ",
				performanceSettingsAdapter.GuestParameters,
				graphicsSetting.KernelParameters,
				"androidboot.kiwi.enable_houdini=" + (emulatorShouldRunHoudini ? "1" : "0"),
				lmkdParameters);

			_log.Info($"setting file system and block device settings.");

			var enableHostOverlappedIo = kiwiEmulatorFeatures.EnableHostOverlappedIo;
			// The root image is opened read-only whenever the environment names a root file
			// system; an empty or null value keeps it writable.
			var isRootFileSystemReadOnly = !string.IsNullOrEmpty(_battlestarEnvironment.EmulatorRootFileSystem);

			// Set up regular read/write disks at aggregate.img, metadata.img, misc.img, and userdata.img.
			if (enableHostOverlappedIo)
			{
				// The overlapped-IO path passes the flag's IoConcurrency to every disk; the root
				// image is never sparse, while metadata, misc and userdata are sparse read/write.
				RootFileSystem = EmulatorDiskSetting.CreateWithOverlappedIO(
					path: userDataModuleState.AggregateImgPath,
					sparse: false,
					readOnly: isRootFileSystemReadOnly,
					ioConcurrency: kiwiEmulatorFeatures.IoConcurrency);
				MetadataFileSystem = EmulatorDiskSetting.CreateSparseReadWriteWithOverlappedIO(
					userDataModuleState.MetadataImgPath,
					ioConcurrency: kiwiEmulatorFeatures.IoConcurrency);
				MiscFileSystem = EmulatorDiskSetting.CreateSparseReadWriteWithOverlappedIO(
					userDataModuleState.MiscImgPath,
					ioConcurrency: kiwiEmulatorFeatures.IoConcurrency);
				UserdataFileSystem = EmulatorDiskSetting.CreateSparseReadWriteWithOverlappedIO(
					userDataModuleState.UserdataImgPath,
					ioConcurrency: kiwiEmulatorFeatures.IoConcurrency);
			}
			else
			{
				// Same four disks and sparse/read-only choices as the overlapped branch, just
				// without the IO concurrency setting.
				RootFileSystem = EmulatorDiskSetting.Create(
					userDataModuleState.AggregateImgPath,
					sparse: false,
					readOnly: isRootFileSystemReadOnly);
				MetadataFileSystem = EmulatorDiskSetting.CreateSparseReadWrite(userDataModuleState.MetadataImgPath);
				MiscFileSystem = EmulatorDiskSetting.CreateSparseReadWrite(userDataModuleState.MiscImgPath);
				UserdataFileSystem =
					EmulatorDiskSetting.CreateSparseReadWrite(userDataModuleState.UserdataImgPath);
			}

			// Null unless the Nexus graphics path supplied an ODM disk.
			OdmFileSystem = odmFileSystem;

			// The root disk is the only unnamed device; the others are exposed by partition name,
			// in the order metadata, userdata, misc, with odm appended last when present.
			var devices = new List<EmulatorBlockDevices.BlockDevice>
			{
				// Must be first.
				new EmulatorBlockDevices.BlockDevice
				{
					Disk = RootFileSystem,
					IsNamedPartition = false,
				},
				new EmulatorBlockDevices.BlockDevice
				{
					Disk = MetadataFileSystem,
					IsNamedPartition = true,
					PartitionName = "metadata",
				},
				new EmulatorBlockDevices.BlockDevice
				{
					Disk = UserdataFileSystem,
					IsNamedPartition = true,
					PartitionName = "userdata",
				},
				new EmulatorBlockDevices.BlockDevice
				{
					Disk = MiscFileSystem,
					IsNamedPartition = true,
					PartitionName = "misc",
				},
			};

			if (OdmFileSystem != null)
			{
				devices.Add(new EmulatorBlockDevices.BlockDevice
				{
					Disk = OdmFileSystem,
					IsNamedPartition = true,
					PartitionName = "odm",
				});
			}

			// The collection takes these disk settings and is disposed in Dispose.
			BlockDevices = new EmulatorBlockDevices(devices);
			ForcePtiDisabled = forcePtiDisabled;
			EnableDetailedFaultLogging = enableDetailedFaultLogging;

			// Adds GPU annotations only when a specific GPU was requested; otherwise the crash
			// reporter is left unchanged.
			void UpdateMachineStatsAnnotations()
			{
				if (GraphicsSetting.RequestedGpu is { } requestedGpu)
				{
					crashReporter.SetGpuDeviceAnnotations(new GpuAdapterFindResult.MatchingGpuAdapter(
						requestedGpu));
				}
			}

			// Captures crashReporter, flags and recorder state so the annotation and creation both
			// happen on first use of ProcessInvariantsConfiguration.
			_processInvariantsConfiguration = new Lazy<ProcessInvariantsConfiguration>(() =>
			{
				UpdateMachineStatsAnnotations();

				return ProcessInvariantsConfiguration.Create(crashReporter, experimentFlagSnapshot,
					recorderState, GraphicsSetting);
			});

			CompositionMode = compositionMode;
			EnableD3DPresent = enableD3DPresent;
			EnableLmkdLocalNeverKill = experimentFlagSnapshot.Features.KiwiEmulatorFeature.EnableLmkdNeverKill;
			LmkdLocalNeverKillThreshold = experimentFlagSnapshot.Features.KiwiEmulatorFeature.LmkdNeverKillThreshold;

			var enableGuestGfxTracing = experimentFlagSnapshot.Features.PerfettoFeature.EnableGuestGfxTracing;

			// Default maps to "default" and CloneSnapshot to "clone_snapshot", each with a "_gfx"
			// suffix when guest graphics tracing is on; any other value yields null.
			PerfettoConfiguration =
				experimentFlagSnapshot.Features.PerfettoFeature.Configuration switch
				{
					ExperimentFlagSnapshot.Types.Features.Types.PerfettoFeature.Types.Configuration.Default =>
						enableGuestGfxTracing
							? "default_gfx"
							: "default",
					ExperimentFlagSnapshot.Types.Features.Types.PerfettoFeature.Types.Configuration.CloneSnapshot =>
						enableGuestGfxTracing
							? "clone_snapshot_gfx"
							: "clone_snapshot",
					_ => null,
				};

			_log.Debug("Setting FstabSuffix based on the preferred guest filesystem type");
			// Only ext4 sets a suffix; every other filesystem type leaves FstabSuffix null.
			if (preferredFilesystemType == GuestFilesystemType.GuestFilesystemExt4)
			{
				FstabSuffix = "data_ext4_primary";
			}
		}

		/// <summary>
		/// These expression-bodied members reread EmulatorSettings.Default on every access, so
		/// changes to stored settings after construction are visible.
		/// </summary>
		public string Executable => EmulatorSettings.Default.EmulatorExecutable;
		public string EmulatorSubcommand => EmulatorSettings.Default.EmulatorSubcommand;
		public string EmulatorBaseArgs => EmulatorSettings.Default.EmulatorBaseArgs;
		public string Bios => _battlestarEnvironment.EmulatorBios;
		/// <summary>
		/// Unlike the disk paths, the serial number comes from the user-data state current at the
		/// time of each read.
		/// </summary>
		public string AvdSerialNumber => _userDataModuleRef.ObservableUserDataModuleState.GetCurrentState().AvdSerialNumber;
		/// <summary>
		/// Log paths are resolved through the log directory at each access rather than stored.
		/// </summary>
		public string LogFile => _logDirectory.GetLogFilePath(EmulatorSettings.Default.EmulatorLogFileName);
		public string KernelLogFile => _logDirectory.GetLogFilePath(EmulatorSettings.Default.HypervisorLogFileName);
		public EmulatorDiskSetting RootFileSystem { get; }
		public EmulatorDiskSetting MetadataFileSystem { get; }
		public EmulatorDiskSetting MiscFileSystem { get; }
		public EmulatorDiskSetting OdmFileSystem { get; }
		public EmulatorDiskSetting UserdataFileSystem { get; }
		public GuestFilesystemType PreferredFilesystemType { get; }
		public EmulatorBlockDevices BlockDevices { get; }
		public int? CpuCount { get; }
		public int? RamMb { get; set; }
		public int? InitialRamMb { get; set; }
		public int? RamChunkSizeMb { get; set; }
		public int MaxmemoryInMb { get; }
		public BsTraceConfiguration? BsTraceConfiguration { get; set; }

		/// <summary>
		/// Parses every stored serial string through SerialSettingConverter on each get and returns
		/// a new list, so edits to the returned list are not kept.
		/// </summary>
		public List<SerialSetting> SerialSettings
		{
			get
			{
				var converter = new SerialSettingConverter();
				return EmulatorSettings.Default.EmulatorSerial.Cast<string>()
					.Select(setting => (SerialSetting)converter.ConvertFromString(setting)).ToList();
			}
		}

		public string SerialLogFile => _logDirectory.GetLogFilePath(EmulatorSettings.Default.EmulatorSerialLogFileName);
		public EmulatorGraphicsSetting GraphicsSetting { get; }
		public bool EnableHostIme { get; }
		public bool EnableLmkdLocalNeverKill { get; }
		public int LmkdLocalNeverKillThreshold { get; }
		public string AdditionalFlags => EmulatorSettings.Default.EmulatorAdditionalFlags;
		public string GuestParameters { get; }

		/// <summary>
		/// Only the setter enforces the 30 to 1000 range; the stored default used as the fallback
		/// is not itself range-checked.
		/// </summary>
		public uint RefreshRate
		{
			get => _refreshRate;
			set
			{
				// Example: 30 and 1000 are stored as given, 29 or 1001 log a warning and store the
				// default instead.
				if (value is >= RefreshRateMin and <= RefreshRateMax)
				{
					_refreshRate = value;
				}
				else
				{
					_log.Warn($"Tried to set RefreshRate to dubious value {value}");
					_refreshRate = EmulatorSettings.Default.EmulatorRefreshRate;
				}
			}
		}

		public uint DefaultRefreshRate { get; }
		public bool LogcatSerialEnabled => EmulatorSettings.Default.LogcatSerialEnabled;
		public string LogcatSerialFilter => EmulatorSettings.Default.LogcatSerialFilter;
		public string CrashPipeName { get; }
		public string SessionGuid { get; }
		public EnvironmentVariableInfo EnvironmentVariables => GraphicsSetting.EnvironmentVariables;
		public string Language => _systemSettingsModuleRef.Language;
		public string Region => _systemSettingsModuleRef.Region;
		public string LogsDirectory => _logDirectory.GetLogFilePath(EmulatorSettings.Default.EmulatorLogsDirectoryName);

		/// <summary>
		/// The first read runs the lazy factory, which also writes GPU crash annotations.
		/// </summary>
		public ProcessInvariantsConfiguration ProcessInvariantsConfiguration =>
			_processInvariantsConfiguration.Value;

		public int VsockGatekeeperPort => EmulatorSettings.Default.EmulatorGatekeeperPort;
		public int VsockKeymasterPort => EmulatorSettings.Default.EmulatorKeymasterPort;
		public IntPtr SecureEnvPipeHandle { get; set; }
		public string SecureEnvPipeHandleArgs { get; set; }
		public int? EmulatorImePort => EmulatorSettings.Default.EmulatorImePort;

		/// <summary>
		/// Converted from the stored string on every access, producing a new object each time.
		/// </summary>
		public PStoreConfiguration PStoreConfiguration => (PStoreConfiguration)new PStoreConfigurationConverter().ConvertFromString(EmulatorSettings.Default.PStoreConfiguration);

		public int AudioHalBlockCount { get; }
		public int VirtioSoundMessageTimeoutMs { get; }
		public bool EnableAngleTextureMetrics { get; }
		public long GuestDirtyExpireCentisecs { get; }
		public long PrefetchIoDepth { get; }
		public long PrefetchMaxFds { get; }
		public string PrefetchMode { get; }
		public bool EnableAsyncPersistWrites { get; }
		public bool EnableMinFreeKbytes { get; }
		public long StandardMinFreeKbytes { get; }
		public long OptimizedMinFreeKbytes { get; }
		/// <summary>
		/// Both members forward to their Lazy values, so the flag check and annotation happen on
		/// first read.
		/// </summary>
		public bool EnableMultiWindow => _enableMultiWindow.Value;
		public int MaxNumberOfWindows => _maxNumberOfWindows.Value;
		public bool ForcePtiDisabled { get; }
		public bool EnableDetailedFaultLogging { get; }
		public string EmulatorStdoutLogFilePath =>
			_logDirectory.GetLogFilePath(EmulatorSettings.Default.EmulatorStdoutLogFileName);
		public string EmulatorStderrLogFilePath =>
			_logDirectory.GetLogFilePath(EmulatorSettings.Default.EmulatorStderrLogFileName);

		/// <summary>
		/// Set by callers before launch when restoring from a snapshot; the constructor leaves it
		/// null.
		/// </summary>
		public string RestorePath { get; set; }

		public bool EnableControlHintsOverlay { get; }
		public bool EnableContextDetection { get; }
		public bool EnableImprovedAimSensitivity { get; }
		public string ImprovedAimSensitivityBlockedPackages { get; }
		public bool EnableProvidedControlsReplacement { get; }
		public string ProvidedControlsReplacementPackageBlocklist { get; }
		public bool EnableVirtualWheel { get; }
		public bool UseFallbackInputService { get; }
		public bool UseDebugInputProvider { get; }
		public bool EnableDevmodeSideloading { get; }
		public int EnableMglru { get; }
		public GraphicsComposition CompositionMode { get; }
		public bool EnableD3DPresent { get; }
		public bool EnableObbFix { get; }
		public bool EnableAepForVulkan { get; }
		public bool DisableExtraSubmitFence { get; }
		public bool EnableKiwiTombstoned { get; }
		public string PerfettoConfiguration { get; }

		public string FstabSuffix { get; }
		public bool EnableSharpeningFilter { get; }
		public bool EnableCameraSystemAvailability { get; }
		public bool EnableNativeFileBridge { get; }
		public bool EnableExt4LazyItableAndJournalInit { get; }
		public bool DisableAdpf { get; }
	}
}
