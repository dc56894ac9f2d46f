/*
 * Periodically measures the on-disk size of one file or directory tree and reports its compressed
 * size in kilobytes to a recorder logger, tagged with an artifact type. Start flips an atomic
 * running flag and launches a background loop on a fresh cancellation source. Stop is reached only
 * through Dispose; it clears the flag and cancels that source. Each pass of the loop gathers the
 * size, records and logs it, then waits the delay, and any error or cancellation ends the loop.
 * Directory sizes are summed recursively, skipping hidden, system and reparse-point entries, and
 * files marked sparse or compressed get their stored size through a native call.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using JetBrains.Annotations;

namespace Google.Hpe.Service.SystemUtilization;

internal sealed class DiskUsageMonitor : ISystemUsageMonitor, IDisposable
{
    private static readonly Logger _log = Logger.ForEnclosingType();
    private const long BytesPerKilobyte = 1024;
    /// <summary>
    /// The shortest and default interval between measurements; Start rejects any shorter delay.
    /// </summary>
    private static readonly TimeSpan _defaultMonitorDelay = TimeSpan.FromMinutes(10);
    private readonly string _path;
    private readonly DiskArtifactType _artifactType;
    private readonly IRecorderLogger _recorderLogger;
    private readonly Action<ISystemUsageMonitor>? _unregisterCallback;
    /// <summary>
    /// Start sets it from false to true and Stop from true to false, so only one caller of each
    /// does the work per running cycle.
    /// </summary>
    private AtomicBoolean _isRunning;
    /// <summary>
    /// Holds the source of the currently running loop; Stop swaps it to null atomically, so only
    /// one caller ever cancels it.
    /// </summary>
    private CancellationTokenSource? _internalToken;

    public DiskUsageMonitor(string path,
        DiskArtifactType artifactType,
        IRecorderLogger recorderLogger,
        Action<ISystemUsageMonitor>? unregisterCallback = null)
    {
        // The path is fixed for the monitor's life; each pass decides again whether it names a
        // directory or a file.
        _path = Require.NotEmpty(path);
        _artifactType = artifactType;
        _recorderLogger = recorderLogger.NotNull();
        _unregisterCallback = unregisterCallback;
        _log.Info($"Disk monitoring for {_path} initialized");
    }

    public bool Start(TimeSpan? monitorDelay)
    {
        // Only the first caller wins; a second Start while running returns false without creating
        // another loop.
        if (!_isRunning.CompareAndSet(expectedValue: false, newValue: true))
        {
            _log.Debug($"DiskUsageMonitor already started for {_path}");
            return false;
        }

        CancellationTokenSource internalToken = new();
        _internalToken = internalToken;
        // For example, null gives 10 minutes and 15 minutes passes the check below, while 5
        // minutes fails it.
        TimeSpan delay = monitorDelay ?? _defaultMonitorDelay;
        Require.True(
            delay >= _defaultMonitorDelay,
            $"Specified delay ({delay}) must be greater than or equal to the default monitor delay " +
            $"({_defaultMonitorDelay}).");

        // The task is not awaited; the loop catches its own exceptions, and passing the token here
        // also keeps a loop from starting if cancellation comes before it is scheduled.
        _ = Task.Run(
            () => MonitorDiskUsageAsync(delay, internalToken.Token),
            internalToken.Token);

        _log.Info($"Disk usage monitoring started for {_path}");
        return true;
    }

    private void Stop()
    {
        if (!_isRunning.GetAndSet(newValue: false))
        {
            _log.Debug("DiskUsageMonitor already stopped");
            return;
        }

        // Exchange hands back the previous source, so cancellation happens once even if Stop races
        // with itself.
        Interlocked.Exchange(ref _internalToken, value: null)?.Cancel();
        _log.Info($"Disk usage monitoring stopped for {_path}");
    }

    public void HandleLifecycleStage(RuntimeModuleState.Types.LifecycleStage lifecycleStage)
    {
        // Not utilized by this module
    }

    private async Task MonitorDiskUsageAsync(TimeSpan monitorDelay, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                ArtifactDetails artifactDetails = await GatherCurrentValueAsync(_path, token);
                // An empty name is how ArtifactDetails.Empty is recognised, so missing, skipped or
                // failed paths record no metric.
                if (artifactDetails.Name.Length > 0)
                {
                    // Integer division truncates: 1,572,864 bytes gives 1536 KB, and 1023 bytes
                    // gives 0.
                    long compressedSizeKb = artifactDetails.CompressedSizeInBytes / BytesPerKilobyte;
                    _recorderLogger.LogInstantEventWithDescriptorAndMetric(
                        RecorderBranchEvents.DiskUsage256kArtifactSize,
                        (long)_artifactType,
                        compressedSizeKb);
                }

                PrintCurrentValue(artifactDetails);

                // The token makes this wait end early with OperationCanceledException when Stop
                // cancels, which the first catch turns into a clean exit.
                await Task.Delay(monitorDelay, token);
            }
            catch (OperationCanceledException)
            {
                _log.Info($"Disk monitoring for {_path} canceled.");
                break;
            }
            catch (Exception e)
            {
                // Any other failure ends the loop for good; there is no retry.
                _log.Warn($"Error monitoring {_path}: {e}");
                break;
            }
        }
    }

    /// <summary>
    /// Used for both files and directories: the entry must exist and carry none of Hidden, System
    /// or ReparsePoint, and the reparse check keeps the recursion from following links or
    /// junctions.
    /// </summary>
    private static bool IsValidFileSystemEntry(FileSystemInfo fileInfo)
    {
        return fileInfo.Exists &&
            (fileInfo.Attributes &
                (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0;
    }
    
    /// <summary>
    /// Returns the bytes actually stored: plain files report Length, while sparse or compressed
    /// files ask Windows for their allocated size.
    /// </summary>
    private static long GetCompressedFileSize(FileInfo fileInfo)
    {
        if (!fileInfo.Exists)
        {
            return 0L;
        }

        if ((fileInfo.Attributes & (FileAttributes.SparseFile | FileAttributes.Compressed)) == 0)
        {
            return fileInfo.Length;
        }

        uint lowSize = Kernel32NativeMethods.Instance.GetCompressedFileSizeW(fileInfo.FullName, out var hiSize);
        // uint.MaxValue is also a legal low word, so it counts as failure only when the last Win32
        // error is nonzero.
        if (lowSize == uint.MaxValue)
        {
            int error = Marshal.GetLastWin32Error();
            if (error != 0)
            {
                throw new System.ComponentModel.Win32Exception(error);
            }
        }

        // The two 32-bit halves are joined: hiSize 1 with lowSize 16 gives 4,294,967,312 bytes.
        return ((long)hiSize << 32) | lowSize;
    }
    
    /// <summary>
    /// A missing file logs a warning, and a hidden, system or reparse-point file returns Empty
    /// silently. Any exception, including a Win32Exception from the native size call, is logged and
    /// also yields Empty.
    /// </summary>
    private static ArtifactDetails GetFileSize(FileInfo fileInfo)
    {
        try
        {
            if (!fileInfo.Exists)
            {
                _log.Warn($"File not found: {fileInfo.FullName}");
                return ArtifactDetails.Empty;
            }

            if (!IsValidFileSystemEntry(fileInfo))
            {
                return ArtifactDetails.Empty;
            }

            return new ArtifactDetails(fileInfo.Name, fileInfo.Length, GetCompressedFileSize(fileInfo));
        }
        catch (Exception e)
        {
            _log.Error($"Error accessing file '{fileInfo.FullName}': {e.Message}");
        }

        return ArtifactDetails.Empty;
    }

    /// <summary>
    /// Cancellation is rethrown so the monitor loop sees it; every other failure becomes Empty.
    /// </summary>
    private static async Task<ArtifactDetails> GetDirectoryArtifactAsync(string path,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Yielding makes the rest of the walk run as an asynchronous continuation rather than
            // synchronously inside the caller.
            await Task.Yield();

            var directoryInfo = new DirectoryInfo(path);
            if (!IsValidFileSystemEntry(directoryInfo))
            {
                _log.Warn($"Directory path {path} is not a valid file system entry or is a reparse point.");
                return ArtifactDetails.Empty;
            }

            (long, long) sizes = await GetDirectorySizeAsync(directoryInfo, cancellationToken);
            var (totalSizeInBytes, compressedSizeInBytes) = sizes;
            return new ArtifactDetails(directoryInfo.Name, totalSizeInBytes, compressedSizeInBytes);
        }
        catch (OperationCanceledException)
        {
            // Rethrow cancellation exceptions to propagate cancellation
            throw;
        }
        catch (Exception e)
        {
            _log.Error($"Error getting directory artifact for {path}: {e}");
        }

        return ArtifactDetails.Empty;
    }

    /// <summary>
    /// Depth-first recursive sum returning the logical and compressed totals. An access or other
    /// error ends the walk of this directory but returns the partial sums gathered so far, which
    /// the parent still adds.
    /// </summary>
    private static async Task<(long, long)> GetDirectorySizeAsync(
        DirectoryInfo directoryInfo,
        CancellationToken cancellationToken)
    {
        // Calculate sizes
        long totalSize = 0;
        long compressedSize = 0;
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Yield();
        try
        {
            // get the file size of the files in current directory
            foreach (FileInfo file in directoryInfo.EnumerateFiles(searchPattern: "*",
                         searchOption: SearchOption.TopDirectoryOnly))
            {
                // Checking before each entry lets Stop interrupt a large walk promptly.
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();

                if (!IsValidFileSystemEntry(file))
                {
                    continue;
                }

                totalSize += file.Length;
                // A native error thrown here lands in the general catch below, leaving this
                // directory's totals partial.
                compressedSize += GetCompressedFileSize(file);
            }

            // if the directory has subdirectories, recursively call function to calculate and add the sizes
            foreach (DirectoryInfo directory in directoryInfo.EnumerateDirectories(searchPattern: "*",
                         searchOption: SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();

                // Skipping reparse-point directories keeps the recursion from looping through
                // links.
                if (!IsValidFileSystemEntry(directory))
                {
                    continue;
                }

                (long, long) directorySize = await GetDirectorySizeAsync(directory, cancellationToken);
                (long subTotalSize, long subCompressedSize) = directorySize;
                totalSize += subTotalSize;
                compressedSize += subCompressedSize;
            }
        }
        catch (OperationCanceledException)
        {
            _log.Info($"Directory size calculation cancelled for {directoryInfo.FullName}.");
            // Rethrow cancellation exceptions to propagate cancellation
            throw;
        }
        catch (UnauthorizedAccessException e)
        {
            _log.Warn($"Access denied for {directoryInfo.FullName}: {e.Message}");
        }
        catch (Exception e)
        {
            _log.Error($"Error calculating size for {directoryInfo.FullName}: {e}");
        }
        
        return (totalSize, compressedSize);
    }

    /// <summary>
    /// Directories are checked before files; a path that is neither is logged and yields Empty.
    /// </summary>
    internal async Task<ArtifactDetails> GatherCurrentValueAsync(string path, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            await Task.Yield();
            if (Directory.Exists(path))
            {
                return await GetDirectoryArtifactAsync(path, token);
            }

            if (File.Exists(path))
            {
                return GetFileSize(new FileInfo(path));
            }

            _log.Warn($"Path not found: {path}");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            _log.Error($"Error accessing path '{path}': {e.Message}");
        }

        return ArtifactDetails.Empty;
    }

    private void PrintCurrentValue(ArtifactDetails details)
    {
        // Only positive logical sizes are logged, so Empty and zero-byte artifacts stay quiet; the
        // figure is truncated to KB the same way as the recorded metric.
        if (details.LogicalSizeInBytes > 0)
        {
            _log.Info($"{details.Name} Compressed Size:{details.CompressedSizeInBytes / BytesPerKilobyte}KB");
        }
    }

    /// <summary>
    /// Immutable record of an artifact name and size.
    /// </summary>
    internal record ArtifactDetails([SuppressMessage(category: "Usage",
            checkId: "NV1003:SimpleProperty",
            Justification = "Keeping with code style of the project.")]
        string Name,
        [SuppressMessage(category: "Usage",
            checkId: "NV1003:SimpleProperty",
            Justification = "Keeping with code style of the project.")]
        long LogicalSizeInBytes,
        [SuppressMessage(category: "Usage",
            checkId: "NV1003:SimpleProperty",
            Justification = "Keeping with code style of the project.")]
        long CompressedSizeInBytes)
    {
        /// <summary>
        /// Each access builds a new instance.
        /// </summary>
        public static ArtifactDetails Empty => new(string.Empty, 0L, 0L);
    }

    /// <summary>
    /// Stops the loop first, then hands this monitor to the unregister callback; a second call only
    /// logs that monitoring is already stopped and invokes the callback again.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _unregisterCallback?.Invoke(this);
    }
}
