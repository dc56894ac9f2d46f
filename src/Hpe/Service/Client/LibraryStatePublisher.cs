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
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Sends the client process the library of its active instance: the installed apps of the instance's Android game
    /// library, first once it is active, then each time they change or another instance becomes the active one.
    /// </summary>
    public sealed class LibraryStatePublisher : Scope, ILibraryStatePublisher
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly MutableObservable<InstanceId> _activeInstanceId;
        private readonly IStateObservable<UpdateLibraryStateRequest> _libraryState;
        private readonly IIpcDispatcher<Datagram> _ipcDispatcher;

        private LibraryStatePublisher(IAppLibraryModule appLibraryModule, IInstancesModule instancesModule,
            InstanceId activeInstanceId, IIpcDispatcher<Datagram> ipcDispatcher)
            : base(nameof(LibraryStatePublisher))
        {
            _activeInstanceId = new MutableObservable<InstanceId>(activeInstanceId);
            _libraryState = _activeInstanceId.Combine(instancesModule.ObservableState,
                appLibraryModule.ObservableAppLibraryModuleState, GetLibraryState);
            _ipcDispatcher = ipcDispatcher;
        }

        public void SetActiveInstance(InstanceId instanceId) => _activeInstanceId.Commit(instanceId);

        protected override void OnActive() => _ = PublishAsync(InvalidationToken);

        /// <summary>
        /// The installed apps of the Android game library of <paramref name="activeInstanceId"/>; none while the
        /// instance or its library is unknown.
        /// </summary>
        internal static UpdateLibraryStateRequest GetLibraryState(InstanceId activeInstanceId,
            InstancesModuleState instances, AppLibraryModuleState libraries)
        {
            var androidApps = new AndroidApps();
            if (activeInstanceId != null
                && instances.Instances.TryGetValue(activeInstanceId.Id, out var instance)
                && instance.Associations?.AppLibraryId is { } libraryId
                && libraries.AndroidGameLibraries.TryGetValue(libraryId, out var library))
            {
                androidApps.InstalledApps.AddRange(library.AndroidGames.Values
                    .Where(app => app.StateCase == SingleApp.StateOneofCase.InstalledApp)
                    .Select(app => app.InstalledApp.ToApp()));
            }
            return new UpdateLibraryStateRequest { AndroidApps = androidApps };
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

            public Factory(IAppLibraryModule appLibraryModule, IInstancesModule instancesModule)
            {
                _appLibraryModule = appLibraryModule;
                _instancesModule = instancesModule;
            }

            /// <remarks>No flag bears on what is published; <paramref name="flagsController"/> is not read.</remarks>
            public ILibraryStatePublisher Create(InstanceId activeInstanceId, IPhenotypeFlagsController flagsController,
                IIpcDispatcher<Datagram> ipcDispatcher) =>
                new LibraryStatePublisher(_appLibraryModule, _instancesModule, activeInstanceId, ipcDispatcher);
        }
    }
}
