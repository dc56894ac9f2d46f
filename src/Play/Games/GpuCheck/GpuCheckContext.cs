using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Ipc;
using Google.Play.Games.Shared.V1;

namespace Google.Play.Games.GpuCheck;

/// <summary>
/// One run of the GPU-check process: the results it sends over its pipe, one message each. Disposing
/// it ends the process if it still runs and closes the pipe.
/// </summary>
public sealed class GpuCheckContext : IGpuMessageResultTransport
{
    /// <summary>The largest message read; results are far smaller.</summary>
    private const int MaxMessageSize = 1 << 20;

    private readonly Process _process;
    private readonly INamedPipe _pipe;
    private readonly Task _outputLogging;
    private readonly CancellationTokenRegistration _cancellation;
    private Task? _connection;

    internal GpuCheckContext(Process process, INamedPipe pipe, string stdoutLogFileName, string stderrLogFileName,
        CancellationToken cancellationToken)
    {
        _process = process;
        _pipe = pipe;
        _outputLogging = Task.WhenAll(
            CopyToFileAsync(process.StandardOutput, stdoutLogFileName),
            CopyToFileAsync(process.StandardError, stderrLogFileName));
        _cancellation = cancellationToken.Register(EndProcess);
    }

    public async Task<GpuCheckMessageResult?> ReadNextMessageAsync(CancellationToken cancellationToken)
    {
        _connection ??= _pipe.WaitForConnectionAsync(cancellationToken);
        await _connection;
        var buffer = new byte[MaxMessageSize];
        var length = await _pipe.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
        // A read of nothing means the process closed its end: the stream has ended.
        return length == 0 ? null : GpuCheckMessageResult.Parser.ParseFrom(buffer, 0, length);
    }

    public async ValueTask DisposeAsync()
    {
        await _cancellation.DisposeAsync();
        EndProcess();
        _pipe.Dispose();
        await _outputLogging;
        _process.Dispose();
    }

    private void EndProcess()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
        }
        catch (InvalidOperationException)
        {
            // The process has already ended.
        }
    }

    private static async Task CopyToFileAsync(StreamReader output, string fileName)
    {
        try
        {
            await using var file = File.Create(fileName);
            await output.BaseStream.CopyToAsync(file);
        }
        catch (IOException)
        {
            // The log is lost; the results still arrive over the pipe.
        }
    }
}
