using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// An installed app of a game library: what the emulator reports about it, with the library's
    /// launch and update state.
    /// </summary>
    public sealed partial class LibraryApp
    {
        /// <summary>Creates the library entry of an app the emulator reports as installed.</summary>
        public LibraryApp(V1.App app)
            : this()
        {
            Apply(app);
        }

        /// <summary>Overwrites the fields the emulator reports with those of <paramref name="app"/>.</summary>
        public void Apply(V1.App app)
        {
            PackageName = app.PackageName;
            IsSystemApp = app.IsSystemApp;
            VersionCode = app.VersionCode;
            VersionName = app.VersionName;
            Title = app.Title;
            PrimaryCpuAbi = app.PrimaryCpuAbi;
            MouseInputMode = app.MouseInputMode;
            AspectRatioLimit = app.AspectRatioLimit?.Clone();
            DefaultScreenOrientation = app.DefaultScreenOrientation;
            InstalledTimestampMs = app.InstalledTimestampMs;
            LastLaunchedTimestampMs = app.LastLaunchedTimestampMs;
        }

        /// <summary>The fields the emulator reports, as it reports them (the reverse of <see cref="Apply"/>).</summary>
        public V1.App ToApp() => new()
        {
            PackageName = PackageName,
            IsSystemApp = IsSystemApp,
            VersionCode = VersionCode,
            VersionName = VersionName,
            Title = Title,
            PrimaryCpuAbi = PrimaryCpuAbi,
            MouseInputMode = MouseInputMode,
            AspectRatioLimit = AspectRatioLimit?.Clone(),
            DefaultScreenOrientation = DefaultScreenOrientation,
            InstalledTimestampMs = InstalledTimestampMs,
            LastLaunchedTimestampMs = LastLaunchedTimestampMs,
        };

        /// <summary>The app's ABI, from the primary CPU ABI the emulator reports.</summary>
        public AndroidAbi GetAndroidAbi() => PrimaryCpuAbi switch
        {
            "x86_64" => AndroidAbi.X8664,
            "x86" => AndroidAbi.X86,
            _ => AndroidAbi.Unspecified,
        };

        /// <summary>Whether an update of the app was asked for or is running.</summary>
        public bool IsUpdateRequestedOrUpdating() =>
            UpdateState?.Status is UpdateState.Types.UpdateStatus.Updating or UpdateState.Types.UpdateStatus.UpdateRequested
                or UpdateState.Types.UpdateStatus.UpdateInProgress or UpdateState.Types.UpdateStatus.Requested;

        /// <summary>Whether the user asked for the app's current update.</summary>
        public bool HasUpdateRequestedByUser() => UpdateState?.UserRequested == true && IsUpdateRequestedOrUpdating();
    }
}
