using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Google.Play.Games.Ipc;

namespace Google.Play.Games.GpuCheck;

/// <summary>
/// Starts the GPU-check executable with the name of a new message pipe as its argument; the process
/// connects to the pipe and writes one <c>GpuCheckMessageResult</c> per message. Its standard output
/// and error go to the two log files.
/// </summary>
public sealed class GpuCheckContextFactory : IGpuCheckContextFactory
{
    private readonly INamedPipeService _namedPipeService;
    private readonly CreateOption _option;

    public GpuCheckContextFactory(INamedPipeService namedPipeService, CreateOption option)
    {
        _namedPipeService = namedPipeService;
        _option = option;
    }

    public GpuCheckContext Create(CancellationToken cancellationToken)
    {
        var pipe = _namedPipeService.CreateMessageNamedPipe();
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    // A relative executable path is relative to the program's folder.
                    FileName = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, _option.FileName)),
                    Arguments = $"--pipe={pipe.PipeName}",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                },
            };
            process.Start();
            return new GpuCheckContext(process, pipe, _option.StdoutLogFileName, _option.StderrLogFileName,
                cancellationToken);
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    /// <summary>How the GPU-check process is started.</summary>
    public sealed class CreateOption
    {
        /// <summary>The executable's path, absolute or relative to the program's folder.</summary>
        public string FileName { get; init; } = "";

        /// <summary>The file the process's standard output is written to.</summary>
        public string StdoutLogFileName { get; init; } = "";

        /// <summary>The file the process's standard error is written to.</summary>
        public string StderrLogFileName { get; init; } = "";
    }
}
