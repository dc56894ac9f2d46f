namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// One app of an Android game library, with the title shown to the user.
    /// </summary>
    public sealed partial class SingleApp
    {
        /// <summary>
        /// The game's title from its store metadata, else the title the installed app reports;
        /// empty when neither is known.
        /// </summary>
        public string GetTitle()
        {
            if (!string.IsNullOrEmpty(GameMetadata?.Title))
            {
                return GameMetadata.Title;
            }

            return InstalledApp?.Title ?? "";
        }

        /// <summary>Whether the app is installed in the library (its state is the installed app).</summary>
        public bool IsInstalled() => StateCase == StateOneofCase.InstalledApp;

        /// <summary>Whether the app is installed and is not a system app, that is the user installed it.</summary>
        public bool IsUserInstalled() => IsInstalled() && !InstalledApp.IsSystemApp;

        /// <summary>When the installed app was last launched; 0 when it is not installed or was never launched.</summary>
        public long ToLastLaunchedTimestampMs() => InstalledApp?.LastLaunchedTimestampMs ?? 0;

        /// <summary>The launch time the library's user activity takes from this app (see <see cref="ToLastLaunchedTimestampMs"/>).</summary>
        public long DeriveLastLaunchTimestampMs() => ToLastLaunchedTimestampMs();
    }
}
