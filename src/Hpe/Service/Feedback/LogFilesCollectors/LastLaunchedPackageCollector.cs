/*
 * Records the developer package named in the feedback request as the last launched app. It writes
 * that entry as a text line to installed_apps.log in the log directory, then appends it to the
 * shared session info while holding the session info mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Logging;
using Google.Protobuf.WellKnownTypes;
using Google.Hpe.Utils;


namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
  public class LastLaunchedPackageCollector : ILogFilesCollector
  {
    private const string InstalledAppsFileName = "installed_apps.log";

    private static readonly Logger _log = Logger.ForEnclosingType();

    public void Initialize()
    {
    }

    public void Dispose()
    {
    }

    public Task CollectOutputAsync(
        LaunchFeedbackRequestData request,
        DirectoryInfo logDirectory,
        SessionDependentOutput sessionDependentOutput,
        CancellationToken cancellationToken)
    {
      // A list of zero or one entries is built once and used for both the log file and the session
      // info, so the two always agree.
      var packages = CollectPackageInfo(request);

      var output = Path.Combine(logDirectory.FullName, InstalledAppsFileName);
      try
      {
        // Each entry becomes one line via its ToString. An empty list still creates the file, with
        // no lines.
        File.WriteAllLines(output, packages.Select(app => app.ToString()), Encoding.UTF8);
      }
      catch (Exception ex)
      {
        // A write failure is only logged. Execution goes on so the session info still receives the
        // entry.
        _log.Error($"Error writing installed apps to {output}! [{ex}]");
      }

      // This is the same mutex that the other collectors take before they touch SessionInfo.
      using (sessionDependentOutput.SessionInfoMutex.On())
      {
        sessionDependentOutput.SessionInfo.InstalledApp.AddRange(packages);
      }

      _log.Info($"Finished collecting installed app information.");
      return Task.CompletedTask;
    }

    /// <summary>
    /// A null request gives an empty list. Otherwise the list holds one entry, stamped with the
    /// current UTC time in whole seconds, which is when collection ran rather than when the app was
    /// launched.
    /// </summary>
    internal static List<AndroidAppInfo> CollectPackageInfo(LaunchFeedbackRequestData request)
    {
      _log.Info($"Collecting last launched package...");

      var lastLaunchedInfo = new List<AndroidAppInfo>();
      if (request != null)
      {
        lastLaunchedInfo.Add(new AndroidAppInfo()
        {
          PackageName = request.LastLaunchedDevPackage,
          LastLaunchedTimestamp = new Timestamp()
          {
            Seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
          }
        });
      }

      return lastLaunchedInfo;
    }
  }
}
