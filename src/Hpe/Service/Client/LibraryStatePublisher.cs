using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.V1;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Sends the client process the library of its active instance: the apps of the instance's Android game library
    /// (installed, and being installed, updated or uninstalled), its PC game library and the legacy PC game library,
    /// first once it is active, then each time they change or another instance becomes the active one.
    /// </summary>
    public sealed class LibraryStatePublisher : Scope, ILibraryStatePublisher
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly MutableObservable<InstanceId> _activeInstanceId;
        private readonly IStateObservable<UpdateLibraryStateRequest> _libraryState;
        private readonly IIpcDispatcher<Datagram> _ipcDispatcher;

        private LibraryStatePublisher(IAppLibraryModule appLibraryModule, IInstancesModule instancesModule,
            IPcGameLibraryStateModule pcGameLibraryStateModule, InstanceId activeInstanceId,
            IIpcDispatcher<Datagram> ipcDispatcher)
            : base(nameof(LibraryStatePublisher))
        {
            _activeInstanceId = new MutableObservable<InstanceId>(activeInstanceId);
            var libraries = instancesModule.ObservableState.Combine(appLibraryModule.ObservableAppLibraryModuleState,
                pcGameLibraryStateModule.GetPcGameLibraryModuleState(), (instances, apps, pcGames) => (instances, apps, pcGames));
            _libraryState = _activeInstanceId.Combine(libraries,
                (instanceId, state) => GetLibraryState(instanceId, state.instances, state.apps, state.pcGames));
            _ipcDispatcher = ipcDispatcher;
        }

        public void SetActiveInstance(InstanceId instanceId) => _activeInstanceId.Commit(instanceId);

        protected override void OnActive() => _ = PublishAsync(InvalidationToken);

        /// <summary>
        /// The Android game library and the PC game library of <paramref name="activeInstanceId"/> (empty while the
        /// instance or its library is unknown), and the legacy PC game library.
        /// </summary>
        internal static UpdateLibraryStateRequest GetLibraryState(InstanceId activeInstanceId,
            InstancesModuleState instances, AppLibraryModuleState libraries, PcGameLibraryModuleState pcGameLibraries)
        {
            var androidApps = new AndroidApps();
            var installs = new AndroidInstallSessions();
            var uninstalls = new AndroidUninstallSessions();
            var pcGameLibrary = new Google.Play.Games.Service.PcGameLibrary.Api.PcGameLibraryState();
            InstanceState? instance = null;
            if (activeInstanceId != null
                && instances.Instances.TryGetValue(activeInstanceId.Id, out instance)
                && instance.Associations?.AppLibraryId is { } libraryId
                && libraries.AndroidGameLibraries.TryGetValue(libraryId, out var library))
            {
                androidApps.InstalledApps.AddRange(library.AndroidGames.Values
                    .Where(app => app.StateCase == SingleApp.StateOneofCase.InstalledApp)
                    .Select(app => app.InstalledApp.ToApp()));
                installs.InstallSessions.AddRange(library.AndroidGames.Values
                    .Where(app => app.StateCase is SingleApp.StateOneofCase.UserInitiatedInstall
                        or SingleApp.StateOneofCase.Installing)
                    .Select(app => new AndroidInstallSession(app.UserInitiatedInstall?.AndroidInstallSession
                        ?? new AndroidInstallSession()) { PackageName = app.PackageName }));
                installs.InstallSessions.AddRange(library.AndroidGames.Values
                    .Where(app => app.InstalledApp?.UpdateState?.UpdateSession != null)
                    .Select(app => new AndroidInstallSession(app.InstalledApp.UpdateState.UpdateSession)
                        { PackageName = app.PackageName }));
                uninstalls.UninstallSessions.AddRange(library.AndroidGames.Values
                    .Where(app => app.StateCase == SingleApp.StateOneofCase.UserInitiatedUninstall)
                    .Select(app => new AndroidUninstallSession(app.UserInitiatedUninstall.AndroidUninstallSession
                        ?? new AndroidUninstallSession()) { PackageName = app.PackageName }));
            }
            if (instance?.Associations?.PcGameLibraryId is { } pcGameLibraryId
                && pcGameLibraries.PcGameLibraries.TryGetValue(pcGameLibraryId, out var pcGames))
            {
                pcGameLibrary = pcGames;
            }
            return new UpdateLibraryStateRequest
            {
                AndroidApps = androidApps,
                AndroidInstallSessions = installs,
                AndroidUninstallSessions = uninstalls,
                PcGameLibrary = pcGameLibrary,
                LegacyPcGameLibrary = PcGameLibraryStateModule.ToLegacyLibrary(libraries),
            };
        }

        private async Task PublishAsync(CancellationToken cancellationToken)
        {
            UpdateLibraryStateRequest? sent = null;
            try
            {
                await foreach (var libraryState in _libraryState.LatestChangesAsync(cancellationToken))
                {
                    if (libraryState.Equals(sent))
                    {
                        continue;
                    }
                    sent = libraryState;
                    // The client's reply carries nothing; it is not waited for.
                    _ = _ipcDispatcher.Request(IpcMethods.UpdateLibraryState, libraryState, _ => { });
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The client process went away.
            }
            catch (Exception e)
            {
                _log.Error($"Publishing the library state failed: {e}");
            }
        }

        /// <summary>
        /// Makes a publisher for each client process.
        /// </summary>
        public class Factory : ILibraryStatePublisher.IFactory
        {
            private readonly IAppLibraryModule _appLibraryModule;
            private readonly IInstancesModule _instancesModule;
            private readonly IPcGameLibraryStateModule _pcGameLibraryStateModule;

            public Factory(IAppLibraryModule appLibraryModule, IInstancesModule instancesModule,
                IPcGameLibraryStateModule pcGameLibraryStateModule)
            {
                _appLibraryModule = appLibraryModule;
                _instancesModule = instancesModule;
                _pcGameLibraryStateModule = pcGameLibraryStateModule;
            }

            /// <remarks>No flag bears on what is published; <paramref name="flagsController"/> is not read.</remarks>
            public ILibraryStatePublisher Create(InstanceId activeInstanceId, IPhenotypeFlagsController flagsController,
                IIpcDispatcher<Datagram> ipcDispatcher) =>
                new LibraryStatePublisher(_appLibraryModule, _instancesModule, _pcGameLibraryStateModule,
                    activeInstanceId, ipcDispatcher);
        }
    }
}
