/*
 * Runs only when the emulator is running and the tracing module can be resolved at that moment. It
 * starts tracing, then stops it into a temporary directory. It zips that directory to a temporary
 * file and moves the zip into the log directory as perfetto_trace.zip. The zip's bytes go into the
 * session info only if stopping succeeded and collection was not cancelled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Emulator.API;
using Google.Protobuf;


namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
  /// <summary>
  /// This class collects trace data while the emulator is running. It finalizes the trace, saves it as a zip in the
  /// log directory and attaches it to the session info.
  /// </summary>
  public class TraceCollector : ILogFilesCollector
  {
    /// <summary>
    /// Resolved at collection time rather than in the constructor, so the module may be unavailable
    /// when this runs.
    /// </summary>
    private readonly IResolvable<ICombinedTracingModule> _combinedTracingModuleResolvable;
    private readonly IEmulatorModule _emulatorModule;

    private static readonly Logger _log = Logger.ForEnclosingType();

    public TraceCollector(IResolvable<ICombinedTracingModule> combinedTracingModuleResolvable,
        IEmulatorModule emulatorModule)
    {
      _combinedTracingModuleResolvable = Require.NotNull(combinedTracingModuleResolvable);
      _emulatorModule = Require.NotNull(emulatorModule);
    }

    public void Initialize()
    {
    }

    public void Dispose()
    {
    }

    public async Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory,
        SessionDependentOutput sessionDependentOutput, CancellationToken cancellationToken)
    {
      // Because of short-circuiting, resolution is attempted only while the emulator is running.
      // Both failures log the same message and return.
      if (!_emulatorModule.ObservableEmulatorState.GetCurrentState().IsRunning() ||
          !Modules.TryResolve<ICombinedTracingModule, BssStages.EmulatorCompatible>(_combinedTracingModuleResolvable,
              _combinedTracingModuleResolvable, out ICombinedTracingModule combinedTracingModule))
      {
        _log.Warn($"Emulator not running. Skipping trace collection.");
        return;
      }

      if (!await StartTracingAsync(combinedTracingModule))
      {
        _log.Warn($"Could not start tracing. Skipping trace collection.");
        return;
      }

      // Save the trace in a temp directory. We will write out the final zip later.
      string tmpDir;
      try
      {
        // A random name keeps concurrent or repeated collections from sharing a temporary
        // directory.
        tmpDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(tmpDir);
      }
      catch (Exception ex)
      {
        _log.Warn($"Failed to create temporary directory to finalize trace; error: {ex}");
        return;
      }

      var traceOutputFile = Path.Combine(tmpDir, "combined.trace");
      // This stays false if stopping throws. The zip is then still written to the log directory
      // but not attached to the session info.
      var traceResult = false;
      try
      {
        traceResult = await combinedTracingModule.StopTracingAsync(traceOutputFile);
      }
      catch (Exception ex)
      {
        _log.Warn($"Failed to stop tracing; error: {ex:full}");
      }

      try
      {
        // The zip also carries a small text file that points readers to a trace viewer.
        File.WriteAllText(Path.Combine(tmpDir, "trace_viewer.txt"), "https://ui.perfetto.dev/");

        // Save the zip in a temp file before writing out to the final location.
        var tmpZipFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // Passing false keeps the entries at the zip's root, so it holds combined.trace and
        // trace_viewer.txt with no enclosing folder.
        ZipFile.CreateFromDirectory(tmpDir, tmpZipFile, CompressionLevel.Optimal, false);

        // The bytes are read before the move because the temporary path no longer exists
        // afterwards.
        var traceZipBytes = FileUtil.ReadAllBytesWithoutLocking(tmpZipFile);
        File.Move(tmpZipFile, Path.Combine(logDirectory.FullName, "perfetto_trace.zip"));

        // A cancellation request only skips attaching the bytes. The zip has already been moved
        // into the log directory.
        if (cancellationToken.IsCancellationRequested == false && traceResult)
        {
          AddToSessionLog(sessionDependentOutput, traceZipBytes);
        }
      }
      catch (Exception ex)
      {
        _log.Warn($"failed to write trace to feedback: {ex}");
      }
      finally
      {
        // The finally block removes the temporary directory whether zipping succeeded or threw.
        if (Directory.Exists(tmpDir))
        {
          Directory.Delete(tmpDir, true);
        }
      }
    }

    /// <summary>
    /// Turns an exception from the module into a logged warning and false, so the caller handles
    /// both failure kinds the same way.
    /// </summary>
    private static async Task<bool> StartTracingAsync(ICombinedTracingModule combinedTracingModule)
    {
      try
      {
        return await combinedTracingModule.StartTracingAsync();
      }
      catch (Exception ex)
      {
        _log.Warn($"Failed to start tracing; error: {ex:full}");
        return false;
      }
    }

    /// <summary>
    /// The bytes are copied into a protobuf ByteString under the same mutex the other collectors
    /// use.
    /// </summary>
    private static void AddToSessionLog(SessionDependentOutput sessionDependentOutput, byte[] traceOutput)
    {
      using (sessionDependentOutput.SessionInfoMutex.On())
      {
        sessionDependentOutput.SessionInfo.PerfettoTrace = new PerfettoTrace()
        {
          TraceData = ByteString.CopyFrom(traceOutput)
        };
      }
    }
  }
}
