using System.Collections.Specialized;

namespace Google.Hpe.Service.Properties;

/// <summary>
/// Settings of the emulator process: executables, command-line pieces, log file names, ports and
/// the overrides that, left empty, let the experiment flags decide. Values in braces, such as
/// {refreshRate}, are filled in by the emulator argument generator. Read-only, each holding its
/// default.
/// </summary>
public sealed class EmulatorSettings
{
    /// <summary>The one instance the code reads.</summary>
    public static EmulatorSettings Default { get; } = new();

    /// <summary>
    /// The emulator executable. Set to another program (the emulator VM stand-in, stubs/EmulatorVm) to launch that
    /// in its place; the environment variable HPE_EMULATOR_EXECUTABLE names one for a run.
    /// </summary>
    public string EmulatorExecutable { get; set; } =
        Environment.GetEnvironmentVariable("HPE_EMULATOR_EXECUTABLE") ?? @"..\emulator\emulator.exe";

    /// <summary>The emulator's sub-command that boots the machine.</summary>
    public string EmulatorSubcommand { get; } = "run";

    /// <summary>Arguments put before the sub-command; empty adds none.</summary>
    public string EmulatorBaseArgs { get; } = "";

    /// <summary>
    /// Arguments appended to the generated command line: the pipe of the VM channel and the guest's ports of the
    /// Play client service pair, which the emulator connects to.
    /// </summary>
    public string EmulatorAdditionalFlags { get; } =
        "--service-pipe-name={servicePipeName} --pcs-receive-port={pcsReceivePort} --pcs-send-port={pcsSendPort}";

    /// <summary>The GPU-check executable.</summary>
    public string GpuCheckExecutable { get; } = @"..\emulator\gpu_check.exe";

    /// <summary>The GPU-memory-check executable.</summary>
    public string GpuMemoryCheckExecutable { get; } = @"..\emulator\gpu_memory_check.exe";

    /// <summary>The emulator's log file, inside the log directory.</summary>
    public string EmulatorLogFileName { get; } = "emulator.log";

    /// <summary>The hypervisor (kernel) log file, inside the log directory.</summary>
    public string HypervisorLogFileName { get; } = "hypervisor.log";

    /// <summary>The guest serial console log file, inside the log directory.</summary>
    public string EmulatorSerialLogFileName { get; } = "emulator_serial.log";

    /// <summary>The emulator's standard output, inside the log directory.</summary>
    public string EmulatorStdoutLogFileName { get; } = "emulator_stdout.log";

    /// <summary>The emulator's standard error, inside the log directory.</summary>
    public string EmulatorStderrLogFileName { get; } = "emulator_stderr.log";

    /// <summary>The folder, inside the log directory, where the emulator writes its own logs.</summary>
    public string EmulatorLogsDirectoryName { get; } = "emulator";

    /// <summary>The Vulkan memory log file, inside the emulator logs folder.</summary>
    public string VulkanMemoryLogFileName { get; } = "vulkan_memory.log";

    /// <summary>The GPU crash dump file, inside the emulator logs folder.</summary>
    public string GpuCrashDumpFileName { get; } = "gpu_crash.dmp";

    /// <summary>The GPU check's standard output, inside the log directory.</summary>
    public string GpuCheckStdoutLogFileName { get; } = "gpu_check_stdout.log";

    /// <summary>The GPU check's standard error, inside the log directory.</summary>
    public string GpuCheckStderrLogFileName { get; } = "gpu_check_stderr.log";

    /// <summary>
    /// One serial device per entry, as comma-separated key=value pairs; the console goes to the
    /// serial log file.
    /// </summary>
    public StringCollection EmulatorSerial { get; } = new()
    {
        "hardware=serial,num=1,type=file,path={emulatorSerialLogFile},console=true",
    };

    /// <summary>The persistent store for kernel panics, as "path=...,size=..." (size in bytes).</summary>
    public string PStoreConfiguration { get; } = @"path={localAppDataDir}\pstore.bin,size=1048576";

    /// <summary>Whether the guest's logcat is copied to the serial log.</summary>
    public bool LogcatSerialEnabled { get; } = false;

    /// <summary>The logcat filter used when logcat goes to the serial log.</summary>
    public string LogcatSerialFilter { get; } = "*:W";

    /// <summary>The refresh rate the emulator's display starts from, in Hz.</summary>
    public uint EmulatorRefreshRate { get; } = 60;

    /// <summary>The refresh-rate entry of the display argument.</summary>
    public string EmulatorGpuRefreshRate { get; } = "refresh-rate={refreshRate}";

    /// <summary>The display entry for a full-screen window.</summary>
    public string EmulatorFullScreen { get; } = "fullscreen";

    /// <summary>The display entry for a windowed window.</summary>
    public string EmulatorWindowed { get; } = "windowed";

    /// <summary>The GPU argument base for the host ANGLE stack.</summary>
    public string EmulatorGpuHostAngle { get; } = "backend=angle-host";

    /// <summary>The GPU argument base for the guest ANGLE stack.</summary>
    public string EmulatorGpuGuestAngle { get; } = "backend=angle-guest";

    /// <summary>The GPU argument base for the Nexus stack.</summary>
    public string EmulatorGpuGuestAngleNexus { get; } = "backend=nexus";

    /// <summary>Guest kernel parameters for the host ANGLE stack.</summary>
    public string EmulatorGuestParametersHostAngle { get; } =
        "androidboot.hardware.gralloc={grallocBackend} androidboot.serialno={avdSerialNumber}";

    /// <summary>Guest kernel parameters for the guest ANGLE stack.</summary>
    public string EmulatorGuestParametersGuestAngle { get; } =
        "androidboot.hardware.gralloc={grallocBackend} androidboot.serialno={avdSerialNumber}";

    /// <summary>Guest kernel parameters for the Nexus stack.</summary>
    public string EmulatorGuestParametersNexus { get; } =
        "androidboot.hardware.gralloc={grallocBackend} androidboot.serialno={avdSerialNumber}";

    /// <summary>The vsock port of the guest's gatekeeper; 0 leaves it unset.</summary>
    public int EmulatorGatekeeperPort { get; } = 0;

    /// <summary>The vsock port of the guest's keymaster; 0 leaves it unset.</summary>
    public int EmulatorKeymasterPort { get; } = 0;

    /// <summary>The port of the host input method bridge; null leaves it unset.</summary>
    public int? EmulatorImePort { get; } = null;

    /// <summary>Guest RAM in MB as text; empty lets the code compute it.</summary>
    public string EmulatorRamMb { get; } = "";

    /// <summary>Guest RAM chunk size in MB as text; empty lets the flags decide.</summary>
    public string EmulatorRamChunkSizeMb { get; } = "";

    /// <summary>Guest RAM chunk size under memory pressure in MB as text; empty lets the flags decide.</summary>
    public string MemoryPressureEmulatorRamChunkSizeMb { get; } = "";

    /// <summary>Minimum guest memory in MB as text; empty lets the flags decide.</summary>
    public string MinimumGuestMemoryMb { get; } = "";

    /// <summary>Maximum guest memory in MB as text; empty lets the flags decide.</summary>
    public string MaximumGuestMemoryMb { get; } = "";

    /// <summary>Size of the user data disk in GB as text; empty uses the computed size.</summary>
    public string UserDataSizeOverrideGb { get; } = "";

    /// <summary>File system of the user data disk ("ext4" or "f2fs"); empty uses the computed one.</summary>
    public string UserDataFormatOverride { get; } = "";

    /// <summary>"true" or "false" to override the deep-idle flag; empty lets the flag decide.</summary>
    public string EnableDeepIdleState { get; } = "";

    /// <summary>Time between system health queries as TimeSpan text; empty keeps the default.</summary>
    public string SystemHealthReportDelay { get; } = "";

    /// <summary>How many system health reports may be missed, as text; empty keeps the default.</summary>
    public string MissingSystemHealthReportLimit { get; } = "";

    /// <summary>Whether the SecureEnv key is forced on, whatever the flags say.</summary>
    public bool ForceEnableSecureEnvKey { get; } = false;
}
