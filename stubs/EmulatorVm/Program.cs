// Stand-in for the Android emulator VM (the maker's VM program and its Android guest, which can't be had).
// Started by the service with the emulator's launch arguments, it connects to the pipes the service opened
// (GPU control, the secure environment's inherited handle on Windows, the VM channel, the guest's Play client
// service pair, then the optional tombstone and file bridge channels), writes a guest boot to the serial log, and answers the service's Datagram requests from
// what it keeps: the installed packages (each user starts with the system apps the service opens; an install takes a
// moment, during which it can be cancelled), the launches (what each was asked to open is logged on the guest's
// console), the accounts added to each user, the resets of the advertising id and the purchase auth settings, the
// clipboard text, the volume and mute, the vsync period and the memory
// size, the guest displays added beside the default one (each shown in a window of its own), and dumps a mini bug report's sources and traces its requests from it. It renders nothing and runs no Android; a request it doesn't model is answered with an empty response.
// Its console input is what the player does in the guest's foreground app: `pick-file <mime-type>`, the app asks the
// service for a file, and the answer is logged on the guest's console. With no console, nothing is done.
using System.Buffers.Binary;
using System.IO.Pipes;
using Microsoft.Win32.SafeHandles;
using System.Text.RegularExpressions;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Protobuf;

namespace EmulatorVm;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var arguments = LaunchArguments.Parse(args);
        Log($"started with {string.Join(' ', args)}");
        if (arguments.HostGuid == null || arguments.ServicePipeName == null)
        {
            Log("the launch names no host guid or service pipe; nothing to connect to");
            return 2;
        }

        var vm = new VirtualMachine(arguments);
        return await vm.RunAsync();
    }

    internal static void Log(string line) => Console.Error.WriteLine($"[EmulatorVm] {line}");
}

/// <summary>The parts of the launch's command line the VM reads.</summary>
internal sealed class LaunchArguments
{
    public string? HostGuid { get; private set; }
    public string? ServicePipeName { get; private set; }
    public int PcsReceivePort { get; private set; } = 50051;
    public int PcsSendPort { get; private set; } = 50050;
    public string? SerialLogFile { get; private set; }
    public ulong MemoryMb { get; private set; }
    public int RefreshRateHz { get; private set; } = 60;
    public long SecureEnvPipeHandle { get; private set; }
    public string? RestorePath { get; private set; }

    public static LaunchArguments Parse(string[] args)
    {
        var parsed = new LaunchArguments();
        foreach (var arg in args)
        {
            var (name, value) = arg.StartsWith("--") && arg.IndexOf('=') is var at and > 2
                ? (arg[2..at], arg[(at + 1)..]) : (arg, "");
            switch (name)
            {
                case "host-guid": parsed.HostGuid = value; break;
                case "service-pipe-name": parsed.ServicePipeName = value; break;
                case "pcs-receive-port": parsed.PcsReceivePort = int.Parse(value); break;
                case "pcs-send-port": parsed.PcsSendPort = int.Parse(value); break;
                case "mem": parsed.MemoryMb = ulong.Parse(value); break;
                case "restore": parsed.RestorePath = value.Trim('"'); break;
                case "spu" when Regex.Match(value, @"raw_service_pipe_handle=(\d+)") is { Success: true } handle:
                    parsed.SecureEnvPipeHandle = long.Parse(handle.Groups[1].Value);
                    break;
                case "serial" when Regex.Match(value, @"path=(""[^""]*""|[^,]*)") is { Success: true } path:
                    parsed.SerialLogFile = path.Groups[1].Value.Trim('"');
                    break;
            }

            if (Regex.Match(arg, @"refresh-rate=(\d+)") is { Success: true } rate)
            {
                parsed.RefreshRateHz = int.Parse(rate.Groups[1].Value);
            }
        }

        return parsed;
    }
}

/// <summary>
/// One Datagram channel over a read stream and a write stream (one duplex pipe, or the guest's pair): each
/// Datagram is its protobuf bytes behind a four-byte big-endian size.
/// </summary>
internal sealed class DatagramChannel
{
    private readonly string _name;
    private readonly Stream _input;
    private readonly Stream _output;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private int _nextRequestId;

    public DatagramChannel(string name, Stream input, Stream output)
    {
        _name = name;
        _input = input;
        _output = output;
    }

    /// <summary>Sends a message of the VM's own (a state, a report or a response) as a request of its own.</summary>
    public Task SendAsync(Action<Datagram> setBody, string? responseTo = null)
    {
        var datagram = new Datagram { RequestId = $"vm-{Interlocked.Increment(ref _nextRequestId)}" };
        setBody(datagram);
        if (responseTo != null)
        {
            datagram.ResponseTo = responseTo;
        }

        return WriteAsync(datagram);
    }

    /// <summary>The response to a request: empty, or with the body <paramref name="setBody"/> sets.</summary>
    public Task AcknowledgeAsync(Datagram request, Action<Datagram>? setBody = null)
    {
        var response = new Datagram { ResponseTo = request.RequestId };
        setBody?.Invoke(response);
        return WriteAsync(response);
    }

    private async Task WriteAsync(Datagram datagram)
    {
        var body = datagram.ToByteArray();
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await _writeLock.WaitAsync();
        try
        {
            await _output.WriteAsync(frame);
            await _output.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Reads requests until the service closes the channel.</summary>
    public async Task ReceiveAsync(Func<Datagram, Task> handle)
    {
        var prefix = new byte[4];
        while (await FillAsync(prefix))
        {
            var body = new byte[BinaryPrimitives.ReadInt32BigEndian(prefix)];
            if (!await FillAsync(body))
            {
                break;
            }

            var datagram = Datagram.Parser.ParseFrom(body);
            if (!string.IsNullOrEmpty(datagram.RequestId))
            {
                Program.Log($"{_name}: {datagram.RequestBodyCase} ({datagram.RequestId})");
                await handle(datagram);
            }
        }

        Program.Log($"{_name}: closed by the service");
    }

    private async Task<bool> FillAsync(byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            int read;
            try
            {
                read = await _input.ReadAsync(buffer.AsMemory(offset));
            }
            catch (IOException)
            {
                return false;
            }

            if (read <= 0)
            {
                return false;
            }

            offset += read;
        }

        return true;
    }
}

/// <summary>The VM and its guest: what they keep, and how they answer the service.</summary>
internal sealed class VirtualMachine
{
    private static readonly TimeSpan _connectTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan _optionalConnectTimeout = TimeSpan.FromMilliseconds(500);

    private readonly LaunchArguments _arguments;
    private readonly TaskCompletionSource<int> _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _mutex = new();
    private readonly Dictionary<int, AndroidUserState> _users = new();
    private readonly List<Stream> _openPipes = new();
    private DatagramChannel _vm = null!;
    private DatagramChannel _guest = null!;
    private ulong _memoryMb;
    private long _vsyncPeriodNs;
    private ByteString _androidClipboard = ByteString.Empty;
    private bool _windowVisible;
    private const int PcmCardCount = 4;
    private readonly bool[] _mutedPcmCards = new bool[PcmCardCount];
    private List<string>? _guestTrace;
    private readonly List<AndroidDisplayMetadata> _displays = new();
    private int _lastDisplayId;
    private int _lastFilePickerRequestId;

    public VirtualMachine(LaunchArguments arguments)
    {
        _arguments = arguments;
        _memoryMb = arguments.MemoryMb;
        _vsyncPeriodNs = 1_000_000_000L / Math.Max(1, arguments.RefreshRateHz);
        _users[0] = NewUser(0);
        // A restore resumes the guest as its snapshot saved it: its users, their packages and what ran.
        if (arguments.RestorePath is { } restorePath && File.Exists(Path.Combine(restorePath, SnapshotFile)))
        {
            using var snapshot = File.OpenRead(Path.Combine(restorePath, SnapshotFile));
            while (snapshot.Position < snapshot.Length)
            {
                var user = AndroidUserState.Parser.ParseDelimitedFrom(snapshot);
                _users[user.UserId.Id] = user;
            }

            Program.Log($"restored from {restorePath}");
        }
    }

    private const string SnapshotFile = "guest.pb";

    public async Task<int> RunAsync()
    {
        var guid = _arguments.HostGuid!;

        // The GPU control daemon comes up first; the service asks it to suspend or resume the host GPU work.
        var gpuControl = await ConnectAsync($"{guid}\\vsock-50100", _connectTimeout);
        _ = ServeGpuControlAsync(gpuControl);

        ServeSecureEnv();

        // The VM channel: the VM's state, then its requests.
        var vmPipe = await ConnectAsync(_arguments.ServicePipeName!, _connectTimeout);
        _vm = new DatagramChannel("vm", vmPipe, vmPipe);
        await SendVmStateAsync();
        await _vm.SendAsync(d => d.KiwiVmProcessState = new KiwiVmProcessState());
        await SendAudioStatesAsync();
        _ = RunChannelAsync(_vm, HandleVmRequestAsync);

        // The guest boots; once Android is up its Play client service connects to the service's pair of pipes.
        await BootAsync();
        var guestReceive = await ConnectAsync($"{guid}\\vsock-{_arguments.PcsReceivePort}", _connectTimeout);
        var guestSend = await ConnectAsync($"{guid}\\vsock-{_arguments.PcsSendPort}", _connectTimeout);
        _guest = new DatagramChannel("guest", guestReceive, guestSend);
        await SendGuestStateAsync();
        _ = RunChannelAsync(_guest, HandleGuestRequestAsync);
        _ = Task.Run(ReadPlayerAsync);

        // Channels the service opens only under some flags (tombstones, file bridge): held open, nothing is sent on them.
        _ = Task.WhenAll(new[] { 50201, 50202 }.Select(port => TryConnectAsync($"{guid}\\vsock-{port}")));

        var exitCode = await _exit.Task;
        Program.Log($"exiting with {exitCode}");
        lock (_mutex)
        {
            // The optional channels may still be connecting (and adding their pipes).
            foreach (var pipe in _openPipes)
            {
                pipe.Dispose();
            }
        }

        return exitCode;
    }

    private async Task<NamedPipeClientStream> ConnectAsync(string pipeName, TimeSpan timeout)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync((int)timeout.TotalMilliseconds);
        Program.Log($"connected to {pipeName}");
        lock (_mutex)
        {
            _openPipes.Add(pipe);
        }

        return pipe;
    }

    private async Task TryConnectAsync(string pipeName)
    {
        try
        {
            await ConnectAsync(pipeName, _optionalConnectTimeout);
        }
        catch (TimeoutException)
        {
            Program.Log($"no {pipeName} to connect to");
        }
    }

    /// <summary>A channel that the service closes ends the VM, as when the service goes away.</summary>
    private async Task RunChannelAsync(DatagramChannel channel, Func<Datagram, Task> handle)
    {
        try
        {
            await channel.ReceiveAsync(handle);
        }
        catch (Exception e)
        {
            Program.Log($"channel failed: {e}");
        }

        _exit.TrySetResult(1);
    }

    /// <summary>
    /// The secure environment's channel, whose server end the VM inherits as a handle (on Windows; elsewhere a pipe's
    /// handle can't be handed on, and none is opened). Its configuration is kept and its state reported.
    /// </summary>
    private void ServeSecureEnv()
    {
        if (!OperatingSystem.IsWindows() || _arguments.SecureEnvPipeHandle <= 0)
        {
            Program.Log("no secure environment channel handed on");
            return;
        }

        var pipe = new NamedPipeServerStream(PipeDirection.InOut, isAsync: false, isConnected: true,
            new SafePipeHandle(new IntPtr(_arguments.SecureEnvPipeHandle), ownsHandle: true));
        var channel = new DatagramChannel("secure env", pipe, pipe);
        _ = channel.ReceiveAsync(async request =>
        {
            if (request.RequestBodyCase != Datagram.RequestBodyOneofCase.SetSecureEnvConfigRequest)
            {
                await channel.AcknowledgeAsync(request);
                return;
            }

            var config = request.SetSecureEnvConfigRequest;
            Program.Log($"secure env: key encryption {config.EnableSecureEnvKey}, key of {config.EncryptionKey.Length} bytes");
            await channel.AcknowledgeAsync(request);
            await channel.SendAsync(d => d.SecureEnvState = new SecureEnvState());
        });
    }

    /// <summary>Each request byte (0 suspend, 1 resume) is answered with 0, success.</summary>
    private async Task ServeGpuControlAsync(Stream pipe)
    {
        var request = new byte[1];
        while (await pipe.ReadAsync(request) > 0)
        {
            Program.Log($"gpu control: {(request[0] == 0 ? "suspend" : "resume")}");
            await pipe.WriteAsync(new byte[] { 0 });
            await pipe.FlushAsync();
        }
    }

    /// <summary>A line the guest writes on its serial console, where what it did is read.</summary>
    private void WriteConsoleLine(string line)
    {
        if (_arguments.SerialLogFile is { } serialLog)
        {
            lock (_mutex)
            {
                File.AppendAllText(serialLog, line + "\n");
            }
        }
    }

    /// <summary>The serial console of a guest that boots: the lines the service reads its progress from.</summary>
    private async Task BootAsync()
    {
        if (_arguments.SerialLogFile is not { } serialLogFile)
        {
            return;
        }

        string[] lines =
        {
            "Linux version 5.15.0-android (stand-in)",
            "init first stage started",
            "init: __mount(source=/dev/block/vdc,target=/data,type=ext4)=0: Success",
            "init second stage started",
            "starting service 'zygote'",
            "Waiting for power button down event",
            "starting service 'bootanim'",
            "init: Command 'setprop sys.boot_completed=1'",
        };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(serialLogFile))!);
        await using var serial = new FileStream(serialLogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        await using var writer = new StreamWriter(serial) { AutoFlush = true };
        foreach (var line in lines)
        {
            await writer.WriteLineAsync(line);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// What the player does in the guest's foreground app, a line each on the console: <c>pick-file mime-type</c>, the
    /// app asks for a file of that type, and the guest asks the service. Reading ends with the console's input.
    /// </summary>
    private async Task ReadPlayerAsync()
    {
        while (Console.ReadLine() is { } line)
        {
            if (line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is not ["pick-file", var mimeType])
            {
                Program.Log($"console: {line} is not modelled");
                continue;
            }

            FilePickerRequest request;
            lock (_mutex)
            {
                if (_users.Values.FirstOrDefault(u => u.Tasks.RunningTasks.Any(t => t.IsForeground)) is not { } user)
                {
                    Program.Log("no app in the foreground to ask for a file");
                    continue;
                }

                request = new FilePickerRequest
                {
                    RequestId = $"file-request-{++_lastFilePickerRequestId}",
                    UserId = user.UserId,
                    PackageName = user.Tasks.RunningTasks.First(t => t.IsForeground).PackageName,
                    MimeType = mimeType,
                };
            }

            Program.Log($"file picker request {request}");
            await _guest.SendAsync(d => d.FilePickerRequest = request);
        }
    }

    /// <summary>The VM's state: its memory, and its window (this process's id stands for the window's handle).</summary>
    private Task SendVmStateAsync(KiwiVmState.Types.MemoryAllocationEvent? allocation = null) => _vm.SendAsync(d =>
        d.KiwiVmState = new KiwiVmState
        {
            GpuDevice = "stand-in",
            MemoryState = new KiwiVmState.Types.MemoryState { VmMemorySizeMb = _memoryMb },
            LastMemoryAllocationEvent = allocation,
            WindowState = new WindowState
            {
                Mode = WindowState.Types.Mode.Windowed,
                Visibility = _windowVisible ? WindowState.Types.Visibility.Visible : WindowState.Types.Visibility.Hidden,
                Hwnd = Environment.ProcessId,
            },
        });

    /// <summary>
    /// The guest's sound cards: each plays through an audio session of the VM's own process, the one the service
    /// sets the Windows volume of.
    /// </summary>
    private Task SendAudioStatesAsync()
    {
        var states = new KiwiVmAudioStates();
        for (var card = 0; card < PcmCardCount; card++)
        {
            states.AudioSessionStates.Add(new AudioSessionState
            {
                Initialized = new AudioSessionState.Types.Initialized(),
                SessionConnectionState = AudioSessionState.Types.ConnectionState.SessionStateActive,
                ProcessId = Environment.ProcessId,
                CardIndex = card,
            });
        }

        return _vm.SendAsync(d => d.KiwiVmAudioStates = states);
    }

    private async Task HandleVmRequestAsync(Datagram request)
    {
        switch (request.RequestBodyCase)
        {
            case Datagram.RequestBodyOneofCase.KiwiVmSystemHealthRequest:
                await _vm.SendAsync(d => d.KiwiVmSystemHealthReport = new KiwiVmSystemHealthReport(), request.RequestId);
                break;
            case Datagram.RequestBodyOneofCase.SetVmMemorySizeRequest:
                _memoryMb = request.SetVmMemorySizeRequest.VmMemorySizeMb;
                await SendVmStateAsync(new KiwiVmState.Types.MemoryAllocationEvent
                {
                    AllocationResult = KiwiVmState.Types.MemoryAllocationEvent.Types.AllocationResult.Success,
                    RequestedVmMemorySizeMb = _memoryMb,
                });
                break;
            case Datagram.RequestBodyOneofCase.ShowWindowRequest:
            case Datagram.RequestBodyOneofCase.HideWindowRequest:
                _windowVisible = request.RequestBodyCase == Datagram.RequestBodyOneofCase.ShowWindowRequest;
                await SendVmStateAsync();
                break;
            case Datagram.RequestBodyOneofCase.SetGuestVsyncRequest:
                _vsyncPeriodNs = request.SetGuestVsyncRequest.VsyncPeriodNs;
                Program.Log($"vsync period now {_vsyncPeriodNs} ns ({1_000_000_000.0 / _vsyncPeriodNs:0.#} Hz)");
                await _vm.AcknowledgeAsync(request);
                break;
            case Datagram.RequestBodyOneofCase.SetAudioStateRequest:
            {
                // A card of -1 is every card.
                var audio = request.SetAudioStateRequest;
                for (var card = 0; card < PcmCardCount; card++)
                {
                    if (audio.PcmCardIndex == card || audio.PcmCardIndex < 0)
                    {
                        _mutedPcmCards[card] = audio.IsMute;
                    }
                }

                Program.Log($"muted cards: {string.Join(',', Enumerable.Range(0, PcmCardCount).Where(c => _mutedPcmCards[c]))}");
                await _vm.AcknowledgeAsync(request);
                break;
            }
            case Datagram.RequestBodyOneofCase.SleepVmRequest:
                await _vm.SendAsync(d => d.SleepVmResponse = new SleepVmResponse { Success = true }, request.RequestId);
                break;
            case Datagram.RequestBodyOneofCase.SnapshotVmRequest:
                await _vm.SendAsync(d => d.SnapshotVmResponse = new SnapshotVmResponse
                {
                    Success = SaveSnapshot(request.SnapshotVmRequest.SnapshotPath),
                }, request.RequestId);
                break;
            case Datagram.RequestBodyOneofCase.AddGuestDisplayRequest:
            {
                // The guest adds a display (its default one is 0) with the settings asked for; a window of the VM's
                // (its handle made of this process's id and the display's) shows it.
                AndroidDisplayMetadata display;
                lock (_mutex)
                {
                    display = new AndroidDisplayMetadata
                    {
                        AndroidDisplayId = ++_lastDisplayId,
                        AndroidDisplaySettings = request.AddGuestDisplayRequest.DisplaySettings ?? new AndroidDisplaySettings(),
                    };
                    _displays.Add(display);
                }

                await _vm.AcknowledgeAsync(request);
                // A guest not connected yet lists it in its first state.
                if (_guest != null)
                {
                    await SendGuestStateAsync();
                }

                await _vm.SendAsync(d => d.AddGuestDisplayResponse = new AddGuestDisplayResponse
                {
                    GuestDisplayId = display.AndroidDisplayId,
                    HostDisplayId = ((long)Environment.ProcessId << 16) + display.AndroidDisplayId,
                });
                break;
            }
            case Datagram.RequestBodyOneofCase.RemoveGuestDisplayRequest:
                lock (_mutex)
                {
                    _displays.RemoveAll(d => d.AndroidDisplayId == request.RemoveGuestDisplayRequest.GuestDisplayId);
                }

                if (_guest != null)
                {
                    await SendGuestStateAsync();
                }

                await _vm.AcknowledgeAsync(request, d => d.RemoveGuestDisplayResponse = new RemoveGuestDisplayResponse());
                break;
            case Datagram.RequestBodyOneofCase.ForegroundingPermissionRequest:
                await _vm.SendAsync(d => d.ForegroundingPermissionResult = new ForegroundingPermissionResult(),
                    request.RequestId);
                break;
            case Datagram.RequestBodyOneofCase.ShutdownRequest:
            case Datagram.RequestBodyOneofCase.KillVmRequest:
                await _vm.AcknowledgeAsync(request);
                _exit.TrySetResult(0);
                break;
            default:
                Program.Log($"vm: {request.RequestBodyCase} is not modelled; acknowledged");
                await _vm.AcknowledgeAsync(request);
                break;
        }
    }

    /// <summary>The system apps every user of the guest has that the service opens: the settings and privacy pages.</summary>
    private static readonly string[] _systemApps = { "com.android.settings", "com.android.permissioncontroller", "com.google.android.gms" };

    /// <summary>How long an install takes, during which it can be cancelled.</summary>
    private static readonly TimeSpan _installTime = TimeSpan.FromSeconds(1);

    /// <summary>Saves the guest's users into the folder <paramref name="path"/>, which a restore reads them from.</summary>
    private bool SaveSnapshot(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(path);
            using var snapshot = File.Create(Path.Combine(path, SnapshotFile));
            lock (_mutex)
            {
                foreach (var user in _users.Values)
                {
                    user.WriteDelimitedTo(snapshot);
                }
            }

            Program.Log($"snapshot saved to {path}");
            return true;
        }
        catch (IOException e)
        {
            Program.Log($"snapshot not saved: {e.Message}");
            return false;
        }
    }

    private static AndroidUserState NewUser(int id) => new()
    {
        UserId = new AndroidUserId { Id = id },
        PhoneskyReadinessState = new PhoneskyReadinessState { DeviceId = 0x5741_4E44_0000UL + (ulong)id, RequiredPackagesRunning = true },
        AndroidAccounts = new AndroidAccounts(),
        AndroidInstallSessions = new AndroidInstallSessions(),
        AndroidUninstallSessions = new AndroidUninstallSessions(),
        Apps = new AndroidApps { InstalledApps = { _systemApps.Select(name => new App { PackageName = name, VersionCode = 1, IsSystemApp = true }) } },
        Tasks = new AndroidTasks(),
    };

    /// <summary>Sets the user's install session of the package, in place of the one it had.</summary>
    private static void SetInstallSession(AndroidUserState user, AndroidInstallSession session)
    {
        user.AndroidInstallSessions.InstallSessions.Where(s => s.PackageName == session.PackageName).ToList()
            .ForEach(s => user.AndroidInstallSessions.InstallSessions.Remove(s));
        user.AndroidInstallSessions.InstallSessions.Add(session);
    }

    /// <summary>
    /// An install downloads for a moment, then installs the package, unless it was cancelled meanwhile (its session
    /// then finished, cancelled).
    /// </summary>
    private async Task InstallAsync(AndroidUserState user, string packageName)
    {
        await Task.Delay(_installTime);
        lock (_mutex)
        {
            if (user.AndroidInstallSessions.InstallSessions.FirstOrDefault(s => s.PackageName == packageName) is not { Finished: null })
            {
                return;
            }

            if (user.Apps.InstalledApps.All(a => a.PackageName != packageName))
            {
                user.Apps.InstalledApps.Add(new App
                {
                    PackageName = packageName,
                    VersionCode = 1,
                    InstalledTimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
            }

            SetInstallSession(user, new AndroidInstallSession
            {
                PackageName = packageName,
                Finished = new AndroidInstallSession.Types.Finished
                {
                    Result = AndroidInstallSession.Types.Finished.Types.Result.Success,
                    TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                },
            });
        }

        await SendUserStateAsync(user);
    }

    private AndroidUserState User(AndroidUserId? userId)
    {
        var id = userId?.Id ?? 0;
        lock (_mutex)
        {
            return _users.TryGetValue(id, out var user) ? user : _users[id] = NewUser(id);
        }
    }

    private async Task SendGuestStateAsync()
    {
        var pcsState = new PlayClientServiceState { AndroidUsers = new AndroidUsers(), AndroidDisplays = new AndroidDisplays() };
        List<AndroidUserState> users;
        lock (_mutex)
        {
            users = _users.Values.Select(u => u.Clone()).ToList();
            pcsState.AndroidDisplays.Displays.Add(_displays.Select(d => d.Clone()));
        }

        foreach (var user in users)
        {
            pcsState.AndroidUsers.AndroidUsers_.Add(new AndroidUsers.Types.AndroidUser
            {
                UserId = user.UserId,
                RunningState = AndroidUsers.Types.AndroidUser.Types.RunningState.Foreground,
                UserSerialNumber = user.UserId.Id,
            });
        }

        await _guest.SendAsync(d => d.PcsState = pcsState);
        foreach (var user in users)
        {
            await SendUserStateAsync(user);
        }
    }

    private Task SendUserStateAsync(AndroidUserState user)
    {
        AndroidUserState copy;
        lock (_mutex)
        {
            copy = user.Clone();
        }

        return _guest.SendAsync(d => d.UserState = copy);
    }

    /// <summary>A mini bug report's dump of one service: what each user has installed and what runs.</summary>
    private string Dump(MiniBugReportSource.Types.SourceToDump source)
    {
        lock (_mutex)
        {
            return string.Join('\n', _users.Values.Select(user =>
                    $"user {user.UserId.Id}: installed [{string.Join(' ', user.Apps.InstalledApps.Select(a => a.PackageName))}]" +
                    $" running [{string.Join(' ', user.Tasks.RunningTasks.Select(t => t.PackageName + (t.IsForeground ? " (foreground)" : "")))}]")
                .Prepend($"DUMP OF SERVICE {source}:"));
        }
    }

    private async Task HandleGuestRequestAsync(Datagram request)
    {
        lock (_mutex)
        {
            _guestTrace?.Add($"{DateTimeOffset.UtcNow:O} {request.RequestBodyCase}");
        }

        switch (request.RequestBodyCase)
        {
            case Datagram.RequestBodyOneofCase.PcsSystemHealthRequest:
                await _guest.SendAsync(d => d.PcsSystemHealthReport = new PcsSystemHealthReport(), request.RequestId);
                break;
            case Datagram.RequestBodyOneofCase.InstallGameRequest:
            {
                var install = request.InstallGameRequest;
                var user = User(install.UserId);
                lock (_mutex)
                {
                    SetInstallSession(user, new AndroidInstallSession
                    {
                        PackageName = install.PackageName,
                        InstallQueueStatus = AndroidInstallSession.Types.InstallQueueStatus.Downloading,
                        Downloading = new AndroidInstallSession.Types.Downloading(),
                    });
                }

                await SendUserStateAsync(user);
                _ = InstallAsync(user, install.PackageName);
                break;
            }
            case Datagram.RequestBodyOneofCase.CancelInstallRequest:
            {
                // An install still downloading ends, cancelled; a finished one stays as it is.
                var cancel = request.CancelInstallRequest;
                var user = User(cancel.UserId);
                lock (_mutex)
                {
                    if (user.AndroidInstallSessions.InstallSessions.FirstOrDefault(s => s.PackageName == cancel.PackageName)
                        is { Finished: null })
                    {
                        SetInstallSession(user, new AndroidInstallSession
                        {
                            PackageName = cancel.PackageName,
                            InstallQueueStatus = AndroidInstallSession.Types.InstallQueueStatus.InstallCancelled,
                            Finished = new AndroidInstallSession.Types.Finished
                            {
                                Result = AndroidInstallSession.Types.Finished.Types.Result.InstallAborted,
                                TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            },
                        });
                    }
                }

                await _guest.AcknowledgeAsync(request);
                await SendUserStateAsync(user);
                break;
            }
            case Datagram.RequestBodyOneofCase.ResetAdIdRequest:
                // The user's advertising id is replaced; the guest tells the service it was.
                Program.Log($"user {request.ResetAdIdRequest.UserId?.Id ?? 0}: advertising id reset");
                await _guest.SendAsync(d => d.ResetAdIdResult = new ResetAdIdResult(), request.RequestId);
                break;
            case Datagram.RequestBodyOneofCase.ResetPurchaseAuthSettingsRequest:
            {
                // The user's purchase authentication settings go back to their defaults; the result names the request.
                var reset = request.ResetPurchaseAuthSettingsRequest;
                Program.Log($"user {reset.UserId?.Id ?? 0}: purchase auth settings reset ({reset.RequestId})");
                await _guest.SendAsync(d => d.ResetPurchaseAuthSettingsResult = new ResetPurchaseAuthSettingsResult
                {
                    UserId = reset.UserId ?? new AndroidUserId(),
                    RequestId = reset.RequestId,
                    IsSuccess = true,
                }, request.RequestId);
                break;
            }
            case Datagram.RequestBodyOneofCase.AddAccountRequest:
            {
                // The account signs in to the user with the auth code it was handed.
                var add = request.AddAccountRequest;
                var user = User(add.UserId);
                lock (_mutex)
                {
                    if (user.AndroidAccounts.Accounts.All(a => a.AccountEmail != add.Email))
                    {
                        user.AndroidAccounts.Accounts.Add(new AccountInfo
                        {
                            AccountEmail = add.Email,
                            AuthStatus = string.IsNullOrEmpty(add.AuthCode) ? "BadAuthentication" : "Ok",
                        });
                    }
                }

                await _guest.AcknowledgeAsync(request);
                await SendUserStateAsync(user);
                break;
            }
            case Datagram.RequestBodyOneofCase.UninstallGameRequest:
            {
                var uninstall = request.UninstallGameRequest;
                var user = User(uninstall.UserId);
                lock (_mutex)
                {
                    var removed = user.Apps.InstalledApps.Where(a => a.PackageName == uninstall.PackageName).ToList();
                    removed.ForEach(a => user.Apps.InstalledApps.Remove(a));
                    user.AndroidUninstallSessions.UninstallSessions.Add(new AndroidUninstallSession
                    {
                        PackageName = uninstall.PackageName,
                        Finished = new AndroidUninstallSession.Types.Finished
                        {
                            Result = removed.Count > 0
                                ? AndroidUninstallSession.Types.Finished.Types.Result.Success
                                : AndroidUninstallSession.Types.Finished.Types.Result.PackageNotAvailable,
                        },
                    });
                }

                await SendUserStateAsync(user);
                break;
            }
            case Datagram.RequestBodyOneofCase.LaunchGamePcsRequest:
            {
                var launch = request.LaunchGamePcsRequest;
                var user = User(launch.UserId);
                bool launched;
                lock (_mutex)
                {
                    launched = user.Apps.InstalledApps.Any(a => a.PackageName == launch.PackageName);
                    if (launched)
                    {
                        user.Tasks.RunningTasks.Clear();
                        user.Tasks.RunningTasks.Add(new AndroidTasks.Types.RunningTask
                        {
                            PackageName = launch.PackageName,
                            IsForeground = true,
                        });
                    }
                }

                // What it was asked to open, as Android's activity manager logs the start on the guest's console.
                var extras = string.Join(", ", launch.IntentExtra.Where(e => e.Name != "").Select(e => $"{e.Name}={e.Value}"));
                var opened = $"START u{launch.UserId?.Id ?? 0} {{act={launch.Action} pkg={launch.PackageName}}} extras {{{extras}}}";
                Program.Log(launched ? opened : $"{launch.PackageName} is not installed");
                if (launched)
                {
                    WriteConsoleLine($"ActivityTaskManager: {opened}");
                }

                await SendUserStateAsync(user);
                break;
            }
            case Datagram.RequestBodyOneofCase.FilePickerResponse:
            {
                // The app that asked gets the picked file, or none, or the failure; the guest's console tells which.
                var picked = request.FilePickerResponse;
                var outcome = picked.FailureResult is { } failure ? $"failed {failure.ErrorCode}"
                    : picked.FileUri == "" ? "no file" : picked.FileUri;
                Program.Log($"file picker response {picked}");
                WriteConsoleLine($"FilePicker: {picked.RequestId} {outcome}");

                await _guest.AcknowledgeAsync(request);
                break;
            }
            case Datagram.RequestBodyOneofCase.ExitGameRequest:
            {
                var user = User(request.ExitGameRequest.UserId);
                lock (_mutex)
                {
                    user.Tasks.RunningTasks.Clear();
                }

                await SendUserStateAsync(user);
                break;
            }
            case Datagram.RequestBodyOneofCase.ChangeVolumeControlRequest:
            {
                // The volume Windows set for a display's game: Android's media volume there follows it.
                var volume = request.ChangeVolumeControlRequest;
                Program.Log($"display {volume.GuestDisplayId} volume {volume.VolumeLevel} muted {volume.IsMuted}");
                await _guest.AcknowledgeAsync(request);
                break;
            }
            case Datagram.RequestBodyOneofCase.ShutdownRequest:
                // Android shuts down, and the VM with it.
                await _guest.AcknowledgeAsync(request);
                _exit.TrySetResult(0);
                break;
            case Datagram.RequestBodyOneofCase.UpdateAndroidClipboardRequest:
                // The guest's clipboard now holds the text; Android tells the host of each change of its clipboard.
                _androidClipboard = request.UpdateAndroidClipboardRequest.ClipboardData;
                await _guest.SendAsync(d => d.UpdateWindowsClipboardRequest = new UpdateWindowsClipboardRequest
                {
                    ClipboardData = _androidClipboard,
                }, request.RequestId);
                break;
            case Datagram.RequestBodyOneofCase.CreateAndroidUserRequest:
            {
                int id;
                lock (_mutex)
                {
                    id = _users.Keys.Max() + 1;
                    _users[id] = NewUser(id);
                }

                await _guest.SendAsync(d => d.CreateAndroidUserResult = new CreateAndroidUserResult
                {
                    UserId = new AndroidUserId { Id = id },
                    Result = CreateAndroidUserResult.Types.Result.Success,
                    UserCreationId = request.CreateAndroidUserRequest.UserCreationId,
                    UserSerialNumber = id,
                }, request.RequestId);
                await SendGuestStateAsync();
                break;
            }
            case Datagram.RequestBodyOneofCase.RemoveAndroidUserRequest:
            {
                var userId = request.RemoveAndroidUserRequest.UserId;
                lock (_mutex)
                {
                    _users.Remove(userId?.Id ?? -1);
                }

                await _guest.SendAsync(d => d.RemoveAndroidUserResult = new RemoveAndroidUserResult
                {
                    UserId = userId,
                    Result = RemoveAndroidUserResult.Types.Result.Success,
                }, request.RequestId);
                await SendGuestStateAsync();
                break;
            }
            case Datagram.RequestBodyOneofCase.ClearAndroidUserRequest:
            {
                var userId = request.ClearAndroidUserRequest.UserId;
                lock (_mutex)
                {
                    _users[userId?.Id ?? 0] = NewUser(userId?.Id ?? 0);
                }

                await _guest.SendAsync(d => d.ClearAndroidUserResult = new ClearAndroidUserResult
                {
                    UserId = userId,
                    Result = ClearAndroidUserResult.Types.Result.Success,
                    RequestId = request.ClearAndroidUserRequest.RequestId,
                }, request.RequestId);
                await SendUserStateAsync(User(userId));
                break;
            }
            case Datagram.RequestBodyOneofCase.CollectMiniBugReportRequest:
            {
                // Android dumps each source asked for, one result each, from what the guest keeps.
                var collect = request.CollectMiniBugReportRequest;
                await _guest.AcknowledgeAsync(request);
                foreach (var source in collect.Sources.Select(s => s.SourceToDump))
                {
                    var dump = Dump(source);
                    await _guest.SendAsync(d => d.MiniBugReportResult = new MiniBugReportResult
                    {
                        Id = collect.Id,
                        Source = new MiniBugReportResult.Types.Source { SourceToDump = source },
                        Completed = new MiniBugReportResult.Types.Completed { CollectedSourceDump = dump },
                    });
                }

                break;
            }
            case Datagram.RequestBodyOneofCase.GuestTraceRequest:
            {
                // Started, the guest traces the requests it takes; stopped, it hands that trace back.
                await _guest.AcknowledgeAsync(request);
                List<string>? trace;
                lock (_mutex)
                {
                    trace = _guestTrace;
                    _guestTrace = request.GuestTraceRequest.Action == GuestTraceRequest.Types.Action.Start ? new() : null;
                }

                if (request.GuestTraceRequest.Action == GuestTraceRequest.Types.Action.Stop)
                {
                    await _guest.SendAsync(d => d.GuestTraceResult = new GuestTraceResult
                    {
                        TraceData = ByteString.CopyFromUtf8(string.Join('\n', trace ?? new List<string>())),
                    });
                }

                break;
            }
            default:
                Program.Log($"guest: {request.RequestBodyCase} is not modelled; acknowledged");
                await _guest.AcknowledgeAsync(request);
                break;
        }
    }
}
