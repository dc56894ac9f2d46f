using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Service.Util.Processes;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public class ProcessWrapperTests
{
    [Fact]
    public async Task FullOutputCapturing_ReturnsBothStreamsAndReportsTheExit()
    {
        var jobObject = new RecordingJobObject();
        var process = new FullOutputCapturingProcessWrapper(jobObject, Shell("echo out1; echo out2; echo err >&2; exit 3"));
        var exited = new TaskCompletionSource<ProcessWrapper.ExitInfoArgs>();
        process.Exited += (_, args) => exited.TrySetResult(args);

        process.Start();
        string output = await process.ReadAllStandardOutputAfterExitAsync();
        string error = await process.ReadAllStandardErrorAfterExitAsync();
        ProcessWrapper.ExitInfoArgs exitInfo = await exited.Task.WaitAsync(System.TimeSpan.FromSeconds(30));

        Assert.Equal("out1" + System.Environment.NewLine + "out2", output);
        Assert.Equal("err", error);
        Assert.Equal(3, exitInfo.ExitCode);
        Assert.Equal(3, process.ExitCode);
        Assert.Single(jobObject.Added);
    }

    [Fact]
    public async Task Exit_EndsARunningProcessAndRaisesExited()
    {
        var process = new SimpleProcessWrapper(new RecordingJobObject(), Shell("sleep 60"));
        var exited = new TaskCompletionSource<bool>();
        process.Exited += (_, _) => exited.TrySetResult(true);
        process.Start();
        Assert.False(process.WaitForExit(100));

        process.Exit();

        Assert.True(process.IsExiting);
        Assert.True(await exited.Task.WaitAsync(System.TimeSpan.FromSeconds(30)));
        Assert.True(process.WaitForExit(0));
    }

    [Fact]
    public void StartOrResume_StartsOnlyWhileNoProcessRuns()
    {
        var process = new CountingWindowedProcess(new RecordingJobObject(), new NoWindowUser32());

        Assert.True(process.StartOrResume());
        process.StartOrResume();
        process.Exit();
        process.WaitForExit(30_000);

        Assert.Equal(1, process.Starts);
    }

    private static ProcessStartInfo Shell(string script)
    {
        var startInfo = new ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(script);
        return startInfo;
    }

    private sealed class RecordingJobObject : IJobObject
    {
        public List<Process> Added { get; } = new();

        public void AddProcess(Process process) => Added.Add(process);

        public IJobObject CreateChildObject() => new RecordingJobObject();

        public void Dispose()
        {
        }
    }

    private sealed class CountingWindowedProcess : WindowedProcessWrapper
    {
        public CountingWindowedProcess(IJobObject jobObject, IUser32NativeMethods user32)
            : base(jobObject, user32)
        {
        }

        public int Starts { get; private set; }

        public override void Start()
        {
            Starts++;
            Start(new Process { StartInfo = Shell("sleep 60") });
        }
    }

    /// <summary>
    /// No process has a window here, so resuming never reaches these.
    /// </summary>
    private sealed class NoWindowUser32 : IUser32NativeMethods
    {
        public bool SetForegroundWindow(System.IntPtr windowHandle) => throw new System.NotSupportedException();
        public bool ShowWindow(System.IntPtr windowHandle, int showCommand) => throw new System.NotSupportedException();
        public bool IsIconic(System.IntPtr windowHandle) => throw new System.NotSupportedException();
        public System.IntPtr FindWindow(string? className, string? windowName) => throw new System.NotSupportedException();
        public bool PostMessage(System.IntPtr windowHandle, uint message, System.IntPtr wParam, System.IntPtr lParam) => throw new System.NotSupportedException();
        public System.IntPtr GetAncestor(System.IntPtr windowHandle, NativeMethods.GA flags) => throw new System.NotSupportedException();
        public uint GetWindowThreadProcessId(System.IntPtr windowHandle, out int processId) => throw new System.NotSupportedException();
        public bool AddClipboardFormatListener(System.IntPtr windowHandle) => throw new System.NotSupportedException();
        public bool RemoveClipboardFormatListener(System.IntPtr windowHandle) => throw new System.NotSupportedException();
        public bool ShutdownBlockReasonCreate(System.IntPtr windowHandle, string reason) => throw new System.NotSupportedException();
        public bool ShutdownBlockReasonDestroy(System.IntPtr windowHandle) => throw new System.NotSupportedException();
        public bool SystemParametersInfoW(uint action, uint param, out int value, uint winIni) => throw new System.NotSupportedException();
        public bool SystemParametersInfoW(uint action, uint param, int[] values, uint winIni) => throw new System.NotSupportedException();
    }
}
