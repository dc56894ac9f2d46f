using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Util;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Builds metric records for game sessions and launches; optional sub-messages are only set
    /// when their input is present.
    /// </summary>
    public static class AppSessionRecordUtils
    {
        /// <summary>
        /// Return a RecordDetails with the parameters provided.
        /// </summary>
        /// <param name="packageName"> Android package name of the game.</param>
        /// <param name="gameSessionId">Corresponding GameSessionId which should be =AppSessionId<see cref="AppSession"/>.</param>
        /// <param name="androidAbi">Android ABI version for the game</param>
        /// <param name="versionString">The version name as a string, it can be null.</param>
        /// <param name="versionCode">Version code integer for the game</param>
        /// <param name="hostDiskSpaceDetails">Disk space details of the host machine.</param>
        public static RecordDetails GetRecordDetails(string packageName, string gameSessionId, AndroidAbi androidAbi, string versionString, int versionCode, HostDiskSpaceDetails? hostDiskSpaceDetails = null)
        {
            // Disk space details are set first and unconditionally, so a null argument leaves that
            // field as null.
            RecordDetails recordDetails = new()
            {
                HostDiskSpaceDetails = hostDiskSpaceDetails
            };

            // Populate the package details
            if (!string.IsNullOrWhiteSpace(packageName))
            {
                // Package details are skipped for a null or whitespace name; a null version string
                // is recorded as "(Unknown)".
                recordDetails.PackageDetails = new()
                {
                    PackageName = packageName,
                    Architecture = androidAbi,
                    VersionString = versionString ?? "(Unknown)",
                    VersionCode = versionCode
                };
            }

            // Populate the game session details
            if (!string.IsNullOrWhiteSpace(gameSessionId))
            {
                // A blank session id leaves GameSessionDetails unset rather than holding an empty
                // id.
                recordDetails.GameSessionDetails = new()
                {
                    GameSessionId = gameSessionId
                };
            }

            return recordDetails;
        }

        /// <summary>
        /// Return a RecordDetails with the parameters provided for GameLaunch.
        /// </summary>
        /// <param name="launchRequest">Launch game request</param>
        /// <param name="gameSessionId">Corresponding GameSessionId which should be =AppSessionId<see cref="AppSession"/>.</param>
        /// <param name="clientStateDetails">ClientState details</param>
        /// <param name="existingAppSessions">Total number of sessions actively running before this launch.</param>
        /// <param name="androidUsersRunningAnyGameCount">Total number of users running any games before this launch.</param>
        /// <param name="androidUsersRunningSameGameCount">Total number of users running same game before this launch.</param>
        /// <param name="hostDiskSpaceDetails">Disk space details of the host machine.</param>
        public static RecordDetails GetGameLaunchRecordDetails(
            LaunchGameRequest launchRequest,
            string gameSessionId,
            DisplaySize? guestDisplaySize = null,
            DisplaySize? hostDisplaySize = null,
            WindowState.Types.Mode windowMode = WindowState.Types.Mode.Windowed,
            int refreshRate = 0,
            ClientStateDetails? clientStateDetails = null,
            int existingAppSessions = -1,
            int androidUsersRunningAnyGameCount = -1,
            int androidUsersRunningSameGameCount = -1,
            HostDiskSpaceDetails? hostDiskSpaceDetails = null)
        {
            // Set package details
            RecordDetails recordDetails = GetRecordDetails(packageName: launchRequest.PackageName, gameSessionId: gameSessionId,
                androidAbi: (AndroidAbi)launchRequest.Architecture, versionString: launchRequest.VersionName, versionCode: (int)launchRequest.VersionCode, hostDiskSpaceDetails: hostDiskSpaceDetails);

            // Set GameLaunchDetails
            recordDetails.GameLaunchDetails = new()
            {
                // Android Screen Size
                AndroidScreenResolution = guestDisplaySize?.Height ?? 0,
                // Host Display
                HostDisplayResolution = hostDisplaySize != null ? hostDisplaySize.ShortEdgeLength() : 0,
                // Window Mode
                WindowMode = ProtoExtensions.ConvertModeToMetricsWindowMode(windowMode),
                // Launch Source
                LaunchSource = launchRequest.LaunchSource.ToMetricsLaunchGameSource(),
                RefreshRate = refreshRate
            };

            // -1 means the count is unknown and the field stays unset; zero is a real count.
            if (existingAppSessions >= 0)
            {
                // Adds one so the count includes the game being launched, e.g. 2 sessions already
                // running gives 3.
                recordDetails.GameLaunchDetails.RunningGameCount = existingAppSessions + 1;
            }

            // Same rule as above: negative values leave the field unset, but this count is
            // recorded as given, without adding one.
            if (androidUsersRunningAnyGameCount >= 0)
            {
                recordDetails.GameLaunchDetails.AndroidUsersRunningAnyGameCount = androidUsersRunningAnyGameCount;
            }

            if (androidUsersRunningSameGameCount >= 0)
            {
                recordDetails.GameLaunchDetails.AndroidUsersRunningSameGameCount = androidUsersRunningSameGameCount;
            }

            // Populate GameReferrerDetails and DeepLinkDetails
            PopulateDeepLinkAndClientStateDetails(recordDetails, launchRequest, clientStateDetails);

            return recordDetails;
        }

        /// <summary>
        /// Populate the DeepLinkDetails, GameReferrerDetails and ClientStateDetails.
        /// </summary>
        /// <param name="recordDetails">The record details where we populate</param>
        /// <param name="launchRequest">The source data for the fields to be populated in DeepLinkDetails and GameReferrerDetails.</param>
        /// <param name="clientStateDetails">The source data for ClientStateDetails, nullable.</param>
        public static void PopulateDeepLinkAndClientStateDetails(RecordDetails recordDetails, LaunchGameRequest launchRequest, ClientStateDetails? clientStateDetails)
        {
            // Add GameInstallReferrer
            if (!string.IsNullOrEmpty(launchRequest.GameInstallReferrer))
            {
                // An empty or null referrer leaves GameReferrerDetails unset.
                recordDetails.GameReferrerDetails = new()
                {
                    Referrer = launchRequest.GameInstallReferrer
                };
            }

            // Add DeepLinkUrl
            if (!string.IsNullOrEmpty(launchRequest.DeepLinkUrl))
            {
                // Parsing may yield null; document referrer and source path then fall back to
                // empty strings while the raw URL is still recorded.
                DeepLinkUtil.DeepLink? deepLink = DeepLinkUtil.ParseDeepLinkFromUrl(launchRequest.DeepLinkUrl);
                recordDetails.DeepLinkDetails = new()
                {
                    Url = launchRequest.DeepLinkUrl,
                    DocumentReferrer = deepLink?.DocumentReferrer ?? "",
                    SourcePath = deepLink?.SourcePath ?? ""
                };
            }

            // Add ClientStateDetails
            if (clientStateDetails != null)
            {
                // The caller's message is assigned directly, so a null argument leaves any
                // existing ClientStateDetails unchanged.
                recordDetails.ClientStateDetails = clientStateDetails;
            }
        }
    }
}
