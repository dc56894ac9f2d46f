/*
 * Lists the installed Android apps in the system user's game library, writes one line per app to
 * installed_apps.log, and appends the same entries to the shared session info. CollectPackageInfo
 * reads the library state only if the observable already has a current state, without waiting for
 * one. When there is no state, or no system user library, the list is empty, and an empty file is
 * still written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Protobuf.WellKnownTypes;

namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
    public class InstalledAppsPackageCollector : ILogFilesCollector
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private const string InstalledAppsFileName = "installed_apps.log";
        
        /// <summary>
        /// Read synchronously through TryGetCurrentState; it is never subscribed to or awaited.
        /// </summary>
        private readonly IAsyncObservable<AppLibraryModuleState> _appLibraryModuleState;

        public InstalledAppsPackageCollector(
            IAsyncObservable<AppLibraryModuleState> appLibraryModuleState)
        {
            _appLibraryModuleState =
                Require.NotNull(appLibraryModuleState, nameof(appLibraryModuleState));
        }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        public Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory, SessionDependentOutput sessionDependentOutput,
            CancellationToken cancellationToken)
        {
            // Built once, so the file and the session info get the same entries.
            var appInfoList = CollectPackageInfo();

            var installedAppsLogFilePath = Path.Combine(logDirectory.FullName, InstalledAppsFileName);
            try
            {
                File.WriteAllLines(installedAppsLogFilePath, appInfoList.Select(app => app.ToString()), Encoding.UTF8);
            }
            catch (Exception e)
            {
                // A write failure is only logged; the session info is still updated below.
                _log.Error($"Error writing installed apps to {installedAppsLogFilePath}! [{e}]");
            }

            // The same mutex guards SessionInfo in CrashReportUrlLogCollector, so concurrent
            // additions don't interleave.
            using var _1 = Lock.On(
                @lock: sessionDependentOutput.SessionInfoMutex);
            sessionDependentOutput.SessionInfo.InstalledApp.AddRange(appInfoList);
            _log.Info("Finished collecting installed app information.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Collects information about the apps that the user has installed.
        /// </summary>
        internal List<AndroidAppInfo> CollectPackageInfo()
        {
            _log.Info("Collecting system library's installed app information...");


            // Both lookups must succeed for the list to be built, and games whose InstalledApp is
            // null are skipped.
            return _appLibraryModuleState.TryGetCurrentState(out var appLibraryState)
                && appLibraryState.AndroidGameLibraries.TryGetValue(
                AppLibraryModuleState.SysUserLibraryId, out var systemGameLibraryState)
                ? systemGameLibraryState.AndroidGames.Values
                    .Where(a => a.InstalledApp != null)
                    .Select(a =>
                    {
                        var appInfo = a.InstalledApp;
                        var databaseInfo = new AndroidAppInfo
                        {
                            PackageName = appInfo.PackageName,
                            VersionName = appInfo.VersionName,
                            Architecture = appInfo.PrimaryCpuAbi
                        };
                        // Only positive millisecond values are converted, and zero or less leaves
                        // the timestamp unset. For example, 1234567 ms becomes Seconds 1234 and
                        // Nanos 567 × 1000 × 1000 = 567000000. The largest possible Nanos,
                        // 999000000, fits in an int.
                        if (appInfo.LastLaunchedTimestampMs > 0)
                        {
                            databaseInfo.LastLaunchedTimestamp = new Timestamp
                            {
                                Seconds = appInfo.LastLaunchedTimestampMs / 1000,
                                Nanos = (int)(appInfo.LastLaunchedTimestampMs % 1000 *
                                              1000 * 1000 /* Millis to nanos */)
                            };
                        }

                        return databaseInfo;
                    })
                    .ToList()
                : new List<AndroidAppInfo>();
        }
    }
}
