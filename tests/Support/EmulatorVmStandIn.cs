using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json.Nodes;
using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.SecureEnv;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.HardwareInfo.API;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// The jobs that run the emulator VM stand-in (stubs/EmulatorVm, built with the tests): the launch is pointed at it,
/// and the program stages the modules live in are activated. The stages are process-wide, so these tests run in the
/// collection <see cref="ProgramStages.Name"/>, one at a time.
/// </summary>
public class EmulatorVmStandIn
{
    public const string Name = ProgramStages.Name;

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The container with a job object that holds the VM, the launch pointed at the stand-in, the stages up; with
    /// <paramref name="servers"/>, the flags point it at the remote servers' stand-in too; <paramref name="beforeTheStages"/>
    /// runs before any stage's eager services start.
    /// </summary>
    internal static BssServiceProvider Create(Action<IServiceCollection>? replace = null, RemoteServersStandIn? servers = null,
        Action<BssServiceProvider>? beforeTheStages = null)
    {
        var directory = typeof(EmulatorVmStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "EmulatorVmDirectory").Value!;
        var emulatorExecutable = EmulatorSettings.Default.EmulatorExecutable;
        EmulatorSettings.Default.EmulatorExecutable =
            Path.Combine(directory, System.OperatingSystem.IsWindows() ? "EmulatorVm.exe" : "EmulatorVm");
        // The stand-in's launcher looks for .NET where the tests' own runs, wherever that is installed.
        if (Environment.GetEnvironmentVariable("DOTNET_ROOT") == null &&
            Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
        {
            Environment.SetEnvironmentVariable("DOTNET_ROOT", Path.GetDirectoryName(Environment.ProcessPath));
        }
        var provider = BssServiceProviderTests.Create(services =>
        {
            // The host-facing services the emulator's start reaches: the stage manager (of the WPF module), the
            // machine, the secure environment's inherited pipe, the crash reports' configuration, the install, the
            // registry's Vulkan layers and the job object that holds the VM.
            services.RemoveAll<IStageManager>();
            services.AddSingleton(StageManager.Of());
            var machine = new Machine();
            services.RemoveAll<IHardwareInfoModule>();
            services.AddSingleton<IHardwareInfoModule>(machine);
            services.RemoveAll<IHardwareCompatibilityLib>();
            services.AddSingleton<IHardwareCompatibilityLib>(machine);
            services.RemoveAll<ISystemSettingsModule>();
            services.AddSingleton<SystemSettingsModule>();
            services.AddSingleton(provider =>
                SystemSettings.Of(provider.GetRequiredService<SystemSettingsModule>(), machine.HardwareProvider));
            services.RemoveAll<ISecureEnvCommUnitFactory>();
            services.AddSingleton<ISecureEnvCommUnitFactory>(new SecureEnvInThisProcess());
            services.RemoveAll<ICrashReportConfigProvider>();
            services.AddSingleton<ICrashReportConfigProvider>(new CrashReportConfig());
            services.RemoveAll<IBattlestarEnvironment>();
            services.AddSingleton(Installation.Of(HostStandIn.Of<IBattlestarEnvironment>()));
            services.RemoveAll<IVulkanLayerInfo>();
            services.AddSingleton(CallRecorder.Of<IVulkanLayerInfo>());
            services.RemoveAll<IAvailableDiskSpaceMonitor>();
            services.AddSingleton<IAvailableDiskSpaceMonitor>(new Disk());
            services.RemoveAll<IJobObject>();
            services.AddSingleton<IJobObject>(_ => new ChildProcesses());
            services.AddSingleton(_ => new PutBack(() => EmulatorSettings.Default.EmulatorExecutable = emulatorExecutable));
            replace?.Invoke(services);
        }, servers == null ? Array.Empty<string>() : new[] { servers.FlagsOverrideArg });
        // The container puts the setting back as it is disposed.
        provider.GetService<PutBack>();
        beforeTheStages?.Invoke(provider);
        // As the stage manager enters each stage: the stages (process-wide, activated once), then their eager services.
        Task.Run(ProgramStages.ActivateAllAsync).Wait();
        provider.GetService<EagerServices<Runnable>>().Start();
        provider.GetService<EagerServices<Visible>>().Start();
        provider.GetService<EagerServices<EmulatorCompatible>>().Start();
        return provider;
    }

    /// <summary>The stage manager: the stages it reports are the program's.</summary>
    public class StageManager : DispatchProxy
    {
        public static IStageManager Of() => Create<IStageManager, StageManager>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.Name == nameof(IStageManager.IsEmulatorCompatible)
                ? EmulatorCompatible.Instance.IsActive
            : targetMethod.ReturnType == typeof(void) ? null
            : typeof(Task).IsAssignableFrom(targetMethod.ReturnType) ? Task.CompletedTask
            : targetMethod.ReturnType.IsValueType ? Activator.CreateInstance(targetMethod.ReturnType) : null;
    }

    /// <summary>
    /// The machine's install of the program, as the environment names its folders: a fresh folder holding the
    /// emulator's root file system image, empty; the rest is the host stand-in's.
    /// </summary>
    public class Installation : DispatchProxy
    {
        private IBattlestarEnvironment _host = null!;
        private string _installDir = null!;

        public static IBattlestarEnvironment Of(IBattlestarEnvironment host)
        {
            var environment = Create<IBattlestarEnvironment, Installation>();
            var installation = (Installation)(object)environment;
            installation._host = host;
            installation._installDir = Directory.CreateTempSubdirectory().FullName;
            // The emulator's root file system, which the stand-in VM reads nothing from.
            File.WriteAllBytes(Path.Combine(installation.Folder("images"), "aggregate.img"), Array.Empty<byte>());
            return environment;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
        {
            "get_" + nameof(IBattlestarEnvironment.ServiceExeDir) => Folder("service"),
            "get_" + nameof(IBattlestarEnvironment.EmulatorRuntimeDir) => Folder("emulator"),
            "get_" + nameof(IBattlestarEnvironment.ImagesRootDir) => Folder("images"),
            "get_" + nameof(IBattlestarEnvironment.EmulatorRootFileSystem) => null,
            "get_" + nameof(IBattlestarEnvironment.EmulatorBios) => Path.Combine(Folder("emulator"), "bios.bin"),
            "get_" + nameof(IBattlestarEnvironment.CrashpadHandlerExePath) => Path.Combine(Folder("service"), "crashpad_handler.exe"),
            "get_" + nameof(IBattlestarEnvironment.ProductName) => "Hpe Service",
            "get_" + nameof(IBattlestarEnvironment.VersionCode) => "1",
            "get_" + nameof(IBattlestarEnvironment.IsDev) => BuildTimeConstants.IsDevEmulator,
            "get_" + nameof(IBattlestarEnvironment.RecorderLogSource) => null,
            _ => targetMethod.Invoke(_host, args),
        };

        private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_installDir, name)).FullName;
    }

    /// <summary>
    /// The machine as Windows describes it: one integrated GPU without Vulkan, 16 GB of memory, Windows 11 with the
    /// hypervisor platform and a page file Windows manages, one display at 60 Hz.
    /// </summary>
    private sealed class Machine : Module<Runnable>, IHardwareInfoModule, IHardwareProvider, IHardwareCompatibilityLib
    {
        public Machine()
        {
            HardwareProvider = WhenActive().JustProvide<IHardwareProvider>(this);
        }

        /// <summary>Its memory and processor, as Windows reports them.</summary>
        public Scoped<IHardwareProvider> HardwareProvider { get; }

        public int LogicalCoreCount => 8;

        public int RamSizeMb => 16384;

        public int? AvailableVirtualMemMb => 20480;

        public int AvailablePhysicalMemMb => 10240;

        public CpuManufacturer CpuManufacturer => CpuManufacturer.Intel;

        public bool IsHoudiniEnabled => false;

        private static readonly GpuAdapter _gpu = new()
        {
            Name = "Integrated graphics", DriverVersion = "31.0.101.4255", VendorId = GpuAdapter.INTEL_VENDOR_ID,
            DeviceId = 0x46A6, Luid = 0x1234, Discrete = TriState.Off, DedicatedSystemMemory = 128UL << 20,
        };

        public Task<IReadOnlyCollection<GpuAdapter>> GetGpuAdaptersAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyCollection<GpuAdapter>>(new[] { _gpu });

        public Task<VulkanSupport> GetVulkanSupportAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new VulkanSupport(SupportLevel.None, UnsupportedReason.NoVulkanDevice));

        public Task<VulkanGpuIdentifier> GetBestRenderingGpuAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new VulkanGpuIdentifier());

        public Task<bool> GetDxgiFlipModelSupportedAsync(long luid, CancellationToken cancellationToken) =>
            Task.FromResult(true);

        public Task<IReadOnlyCollection<MemoryEntry>> GetMemoryEntriesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyCollection<MemoryEntry>>(new[] { new MemoryEntry { CapacityBytes = 16UL << 30, SpeedMhz = 3200 } });

        public Task<Google.Hpe.HardwareInfo.OperatingSystem> GetOperatingSystemAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new Google.Hpe.HardwareInfo.OperatingSystem("Microsoft Windows 11 Pro", 10, 0, 22631));

        public CpuEntry? GetCpuInfo() => null;

        public Task<TriState> GetIsWhpxPresentAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(TriState.On);

        public Task<PageFileState> GetPageFileStateAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new PageFileState(true));

        public Task<bool> SetAutomaticManagedPageFileAsync(bool enabled, CancellationToken cancellationToken = default) =>
            Task.FromResult(false);

        public uint GetHighestActiveRefreshRate() => 60;

        public bool IsAesInstructionSetSupported() => true;
    }

    /// <summary>The system settings of the program, with the machine's hardware in place of what Windows reports.</summary>
    public class SystemSettings : DispatchProxy
    {
        private ISystemSettingsModule _settings = null!;
        private Scoped<IHardwareProvider> _hardwareProvider = null!;

        public static ISystemSettingsModule Of(ISystemSettingsModule settings, Scoped<IHardwareProvider> hardwareProvider)
        {
            var proxy = Create<ISystemSettingsModule, SystemSettings>();
            ((SystemSettings)(object)proxy)._settings = settings;
            ((SystemSettings)(object)proxy)._hardwareProvider = hardwareProvider;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.Name == "get_" + nameof(ISystemSettingsModule.HardwareProvider)
                ? _hardwareProvider
                : targetMethod.Invoke(_settings, args);
    }

    /// <summary>The drive of the user data: 64 GB free.</summary>
    private sealed class Disk : IAvailableDiskSpaceMonitor
    {
        private const ulong FreeMb = 64 << 10;

        public event EventHandler<DiskSpaceLevelChangedEventArgs>? DiskSpaceLevelChanged
        {
            add { }
            remove { }
        }

        public AvailableDiskSpaceLevel CurrentAvailableDiskSpaceLevel => GetLevelAfterAdditionalUsage(0);

        /// <summary>Normal while 8 GB stay free, as the program's own monitor measures it.</summary>
        public AvailableDiskSpaceLevel GetLevelAfterAdditionalUsage(ulong additionalUsageMegabytes) =>
            additionalUsageMegabytes + (8 << 10) <= FreeMb ? AvailableDiskSpaceLevel.Normal : AvailableDiskSpaceLevel.Low;

        public HostDiskSpaceDetails GetHostDiskSpaceDetails() => new();

        public void Dispose()
        {
        }
    }

    /// <summary>The crash reports' configuration, read from the machine: nothing annotated or attached, no folder.</summary>
    private sealed class CrashReportConfig : ICrashReportConfigProvider
    {
        public Dictionary<string, string> GetGlobalAnnotations() => new();

        public List<string> GetGlobalAttachments() => new();

        public string GetCrashPadDirectory() => Directory.CreateTempSubdirectory().FullName;

        public string GetSessionCrashSearchUrl() => "";
    }

    /// <summary>
    /// The secure environment's channel: on Windows its server end is a pipe handle the VM inherits; a Unix domain
    /// socket can't be handed on so, and has no handle before it connects. Here both ends stay in this process, the
    /// VM is handed no handle, and what the service sends waits unread.
    /// </summary>
    private sealed class SecureEnvInThisProcess : ISecureEnvCommUnitFactory, INamedPipeService
    {
        private readonly List<NamedPipeServerStream> _servers = new();

        public ISecureEnvCommUnit Create() => new SecureEnvCommUnit(this);

        public SecureNamedPipePair CreateSecureNamedPipePair(string pipeName)
        {
            var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            lock (_servers)
            {
                _servers.Add(server);
            }

            _ = server.WaitForConnectionAsync();
            var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            return new SecureNamedPipePair(new SafePipeHandle(IntPtr.Zero, ownsHandle: false),
                new MessagePipeConnection(NamedPipe.Client(pipeName, client), pipeName));
        }

        public IMessageNamedPipe CreateMessageNamedPipe() => throw new NotSupportedException();

        public IMessageNamedPipe CreateMessageNamedPipe(string pipeName) => throw new NotSupportedException();

        public IByteNamedPipe CreateByteNamedPipe(string pipeName, int numberOfAllowedInstances) =>
            throw new NotSupportedException();

        public SafePipeHandle CreateProcessInheritableNamedPipe(string pipeName, int numberOfAllowedInstances) =>
            throw new NotSupportedException();
    }

    /// <summary>The id of the process the container's emulator launched last.</summary>
    internal static int LaunchedProcessId(BssServiceProvider provider) =>
        ((ChildProcesses)provider.GetService<IJobObject>()).Processes.Last().Id;

    /// <summary>The job object: the processes put in it are killed when it is disposed.</summary>
    internal sealed class ChildProcesses : IJobObject
    {
        private readonly List<Process> _processes = new();

        public IReadOnlyList<Process> Processes
        {
            get
            {
                lock (_processes)
                {
                    return _processes.ToList();
                }
            }
        }

        public void AddProcess(Process process)
        {
            lock (_processes)
            {
                _processes.Add(process);
            }
        }

        public IJobObject CreateChildObject() => this;

        public void Dispose()
        {
            lock (_processes)
            {
                foreach (var process in _processes.Where(p => !p.HasExited))
                {
                    process.Kill(entireProcessTree: true);
                }
            }
        }
    }
}
