using Google.Play.Games.Observables;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Controller for DevAppMonitorModule
    /// </summary>
    public interface IDevAppMonitorModule
    {
        /// <summary>
        /// The package name of the currently installed 3P app.
        /// </summary>
        string CurrentPackage { get; }

        /// <summary>
        /// The version code of the currently installed 3P app.
        /// </summary>
        long CurrentPackageVersionCode { get; }

        /// <summary>
        /// Observable holding third-party app state. It is mutable, so callers can change it.
        /// </summary>
        MutableProtoObservable<ThirdPartyAppsState> ThirdPartyAppsStateObservable { get; }
    }
}
