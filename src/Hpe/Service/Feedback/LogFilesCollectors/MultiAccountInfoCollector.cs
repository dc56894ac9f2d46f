/*
 * Fills three sections of the session info (Android users, instances and game libraries) from the
 * current state of three injected modules. CollectOutputAsync runs the three collections in
 * parallel on the thread pool. Each one builds its section and then assigns it under
 * SessionInfoMutex, so they never write concurrently. The feedback request and log directory are
 * ignored, and nothing is written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Instances;
using Google.Hpe.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Protobuf.WellKnownTypes;



namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
  public class MultiAccountInfoCollector : ILogFilesCollector
  {
    private readonly IInstancesModule _instancesModule;
    private readonly IAndroidUsersModule _androidUsersModule;
    private readonly IAppLibraryModule _appLibraryModule;

    private static readonly Logger _log = Logger.ForEnclosingType();

    public MultiAccountInfoCollector(IInstancesModule instancesModule, IAndroidUsersModule androidUsersModule,
        IAppLibraryModule appLibraryModule)
    {
      _instancesModule = Require.NotNull(instancesModule);
      _androidUsersModule = Require.NotNull(androidUsersModule);
      _appLibraryModule = Require.NotNull(appLibraryModule);
    }

    public async Task CollectOutputAsync(LaunchFeedbackRequestData unusedRequest, DirectoryInfo unusedLogDirectory,
        SessionDependentOutput sessionDependentOutput, CancellationToken cancellationToken)
    {
      // WhenAll waits for all three, and any exception faults the combined task. The token only
      // stops a Task.Run that has not started yet. For the async lambda, Task.Run returns a proxy
      // that completes when the inner async work finishes.
      await Task.WhenAll(
          Task.Run(() => CollectAndroidUsersInfo(sessionDependentOutput), cancellationToken),
          Task.Run(() => CollectInstancesInfo(sessionDependentOutput), cancellationToken),
          Task.Run(() => CollectAppLibraryInfoAsync(sessionDependentOutput, cancellationToken), cancellationToken)
      );
    }

    private void CollectInstancesInfo(SessionDependentOutput sessionDependentOutput)
    {
      _log.Debug($"Collecting {nameof(InstancesInfo)}");

      // These defaults are used when the instances state is not yet available: the section is
      // still written, with IsInitialized false and no instances.
      IEnumerable<InstanceInfo> instancesInfo = new List<InstanceInfo>();
      var isInitialized = false;

      if (_instancesModule.ObservableState.TryGetCurrentState(out var instancesState))
      {
        isInitialized = true;

        // The Select is lazy and is only enumerated when the result is added inside the lock
        // below. An instance without associations gets empty strings for both the token and the
        // library id.
        instancesInfo = instancesState.Instances.Values.Select(instanceState => new InstanceInfo()
        {
          InstanceId = instanceState.InstanceId.AsExplicitString(),
          AndroidUserToken = instanceState.Associations?.AndroidUserToken.AsExplicitString() ?? "",
          AppLibraryId = instanceState.Associations?.AppLibraryId.AsExplicitString() ?? ""
        });
      }

      using (sessionDependentOutput.SessionInfoMutex.On())
      {
        sessionDependentOutput.SessionInfo.InstancesInfo =
            new InstancesInfo()
            {
              IsInitialized = isInitialized,
              Instances = { instancesInfo }
            };
      }
    }

    private void CollectAndroidUsersInfo(SessionDependentOutput sessionDependentOutput)
    {
      _log.Debug($"Collecting {nameof(AndroidUsersInfo)}");

      // Unlike the instances path, this reads the state directly, with no availability check or
      // fallback.
      var androidUserInfo = _androidUsersModule.ObservableAndroidUsersState.GetCurrentState().AndroidUsers.Values
          .Select(androidUserState => new AndroidUserInfo()
          {
            AndroidUserId = androidUserState.UserId,
            UserToken = androidUserState.AndroidUserToken.AsExplicitString()
          });

      using (sessionDependentOutput.SessionInfoMutex.On())
      {
        sessionDependentOutput.SessionInfo.AndroidUsersInfo = new AndroidUsersInfo() { AndroidUsers = { androidUserInfo } };
      }
    }

    private async Task CollectAppLibraryInfoAsync(SessionDependentOutput sessionDependentOutput,
        CancellationToken cancellationToken)
    {
      _log.Debug($"Collecting AppLibraryInfo");

      // This awaits the app library state and honours the cancellation token. A cancelled wait
      // ends this task without writing the section.
      IEnumerable<AndroidGameLibraryState> androidLibraries =
          (await _appLibraryModule.ObservableAppLibraryModuleState.GetCurrentStateAsync(cancellationToken))
          .AndroidGameLibraries.Values;

      // OfType drops games whose InstalledApp is null, so only installed apps appear in each
      // library's list.
      var androidLibrariesInfo = androidLibraries.Select(androidGameLibraryState => new GameLibraryInfo()
      {
        LibraryId = androidGameLibraryState.LibraryId.AsExplicitString(),
        InstalledApp =
        {
          androidGameLibraryState.AndroidGames.Values.Select((singleApp) => singleApp.InstalledApp)
              .OfType<LibraryApp>()
              .Select(GetAndroidAppInfoFromLibraryApp)
        }
      });

      using (sessionDependentOutput.SessionInfoMutex.On())
      {
        sessionDependentOutput.SessionInfo.GameLibrariesInfo = new GameLibrariesInfo() { GameLibraries = { androidLibrariesInfo } };
      }
    }

    /// <summary>
    /// Converts a millisecond timestamp into a protobuf Timestamp. For example, 1234567 ms becomes
    /// Seconds 1234 and Nanos 567 × 1,000,000 = 567000000. A zero or negative value leaves
    /// LastLaunchedTimestamp null, meaning unknown.
    /// </summary>
    private AndroidAppInfo GetAndroidAppInfoFromLibraryApp(LibraryApp app)
    {
      var androidAppInfo = new AndroidAppInfo()
      {
        PackageName = app.PackageName,
        VersionName = app.VersionName,
        Architecture = app.PrimaryCpuAbi,
        LastLaunchedTimestamp = app.LastLaunchedTimestampMs > 0
            ? new Timestamp()
            {
              Seconds = app.LastLaunchedTimestampMs / 1000,
              Nanos = (int)((app.LastLaunchedTimestampMs % 1000) * 1_000_000)
            }
            : null
      };

      return androidAppInfo;
    }

    public void Dispose()
    {
    }

    public void Initialize()
    {
    }
  }
}
