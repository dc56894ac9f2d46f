/*
 * Routes Android and PC game requests through one controller and keeps their shared library state
 * persisted. On activation it loads the stored state (decrypting it, then upgrading older layouts)
 * into a mutable observable that a persister writes back encrypted. It then builds the recorder
 * wrappers and the PC library, and only after that publishes Controller. Each Android library,
 * keyed by app library id, gets its own controller over a split of that shared state. The required
 * call order is: recreate libraries for persisted ids, then clean up unlinked ones exactly once,
 * then create new ones. Install, cancel, update and launch requests get any saved referrer and
 * deep link before they are routed, and Android launches can be stopped by a flag-driven list of
 * problematic package versions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.Encryption;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.ProtobufUtils;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.PcGameLibrary;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util;
using Google.Protobuf;
using Google.Protobuf.Collections;
using UserProfile = Google.Hpe.Shared.V1.UserProfile;

namespace Google.Hpe.Service.AppLibrary {
    /// <summary>
    /// The AppLibrary module systematically manages the installation, update, uninstallation, and launch of Android Games.
    /// Additionally, it aggregates all android games installed on the host into a list and provides a comprehensive API for querying this list.
    /// The module also persists user preferences along with metadata for each game.
    /// This API encapsulates the gRPC contract.
    /// The content in this file and class include:
    /// AppLibraryModule: Instantiates the Game Library Controller that manages all Android and PC games.
    /// </summary>
    public class AppLibraryModule : Module<Runnable>, IAppLibraryModuleTestInterface, IAppLibraryModule, IAppLibraryController {
        /// <summary>
        /// File name of the key used by the default encryption wrapper, which is created under the
        /// local app data directory.
        /// </summary>
        private const string EncryptionKeyFileName = "app_library_encryption_key";
        /// <summary>
        /// Schema version handed to both recorder wrappers and printed when the persisted libraries
        /// are counted at startup.
        /// </summary>
        private const int AppLibraryVersion3 = 3;
        /// <summary>
        /// Flag format for problematic packages: entries split by this character, each entry being
        /// "package,versionCode". For example "a,3;b,x;c" yields only (a,3), because "b,x" fails
        /// the long parse and "c" has a single part.
        /// </summary>
        private const char ProblematicPackageSeparator = ';';
        private const char ProblematicTupleSeparator = ',';
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IDataStore _dataStoreRef;
        private readonly IDialogService _dialogServiceRef;
        private readonly ILibraryDialogService _libraryDialogServiceRef;
        private readonly IRecorderModule _recorderModuleRef;
        private readonly string _localAppDataDir;
        private readonly IClock _clock;
        /// <summary>
        /// Written by CreateAndroidGameLibrary and cleared per id by the split-control return
        /// callback; read by request routing, ResetAndroidLibrary and the problematic-package
        /// uninstall path. An id missing here makes Android routing throw.
        /// </summary>
        private readonly ConcurrentDictionary<AppLibraryId, IGameLibraryController> _androidGameLibraryControllers = new();
        private readonly IGameLibraryController.IFactory _gameLibraryControllerFactory;
        private readonly IGameLibraryController.IPcGameLibraryFactory _pcGameLibraryFactory;
        private readonly IAppLibraryRecorderWrapper.IFactory _appLibraryRecorderWrapperFactory;

        private readonly IInstallIntentAttributesManager.IFactory _installIntentAttributesManagerFactory;

        private readonly IPcGameLibraryStateModule _pcGameLibraryStateModule;
        private readonly IStatePersister _statePersister;
        /// <summary>
        /// Optional dependency; when null, CreateAppLibraryModuleState builds an
        /// EncryptionManagerWrapper instead.
        /// </summary>
        private readonly IByteEncryptionManager _encryptionManager;
        /// <summary>
        /// Null until CreateStateAsync runs; the test accessor and most request paths depend on it
        /// having been assigned.
        /// </summary>
        private MutableProtoObservable<AppLibraryModuleState> _appLibraryModuleState;

        /// <summary>
        /// The default PC game library responsible for managing PC games.
        /// </summary>
        private PcGameLibrary _pcGameLibrary;
        /// <summary>
        /// Kept as a field because InstallAsync and CancelInstallAsync log argument failures
        /// through the Android wrapper directly, outside any library controller.
        /// </summary>
        private AppLibraryRecorderWrapper _androidGameRecorderWrapper;

        // This is a global per process recorder set at BattlestarService.Setup().
        private IRecorderLogger _globalRecorderRef;

        /// <summary>
        /// Set when the core library restoration process has started.
        /// <br/>
        /// The following methods cannot be called after this point:
        /// <list type="bullet">
        ///   <item><see cref="RecreateInstanceAppLibraryScope"/></item>
        /// </list>
        /// <br />
        /// While the following methods **must** be called after this point:
        /// <list type="bullet">
        ///   <item><see cref="CreateInstanceAppLibrary"/></item>
        /// </list>
        /// </summary>
        private AtomicBoolean _isRestorationCompleted;
        /// <summary>
        /// Replaced as a whole by RefreshProblematicPackages instead of being edited, so
        /// CheckProblematicPackageAsync always reads one complete set.
        /// </summary>
        private HashSet<ProblematicPackage> _problematicPackages = new();
        /// <summary>
        /// Null until SetUserProfileProviderCallback is called; while null, GetUserProfile returns
        /// null.
        /// </summary>
        private Func<AppLibraryId, UserProfile> _userProfileProviderCallback;

        /// <summary>
        /// Optional parameter to instantiate <see cref="IInstallIntentAttributesManager"/>
        /// </summary>
        private IInstallIntentAttributesManager _installIntentAttributesManager;

        /// <summary>
        /// Wires the activation chain. Once the flags and user settings controllers are active,
        /// CreateStateAsync runs, then CreateRecorderWrappers (disposed when that stage is
        /// invalidated), then SetUpPcGameLibraryAsync, and only then is Controller provided. The
        /// problematic-package refresh waits until both the flags controller and Controller are
        /// active.
        /// </summary>
        public AppLibraryModule(
            IDataStore dataStoreRef,
            IDialogService dialogServiceRef,
            ILibraryDialogService libraryDialogServiceRef,
            IPhenotypeModule phenotypeModule,
            IRecorderModule recorderModuleRef,
            IUserSettingsModule userSettingsModule,
            IClock clock,
            IBattlestarEnvironment battlestarEnvironment,
            IGameLibraryController.IFactory gameLibraryControllerFactory,
            IGameLibraryController.IPcGameLibraryFactory pcGameLibraryFactory,
            IAppLibraryRecorderWrapper.IFactory appLibraryRecorderWrapperFactory,
            IAcquisitionResolver acquisitionResolver,
            IInstallIntentAttributesManager.IFactory installIntentAttributesManagerFactory,
            IPcGameLibraryStateModule pcGameLibraryStateModule,
            IStatePersister statePersister,
            IByteEncryptionManager encryptionManager = null
        ) {
            _dataStoreRef = dataStoreRef;
            _dialogServiceRef = dialogServiceRef;
            _libraryDialogServiceRef = libraryDialogServiceRef;
            _recorderModuleRef = recorderModuleRef;
            _localAppDataDir = battlestarEnvironment.LocalAppDataDir;
            _clock = clock;
            _gameLibraryControllerFactory = gameLibraryControllerFactory;
            _pcGameLibraryFactory = pcGameLibraryFactory;
            _appLibraryRecorderWrapperFactory = appLibraryRecorderWrapperFactory;
            _installIntentAttributesManagerFactory = installIntentAttributesManagerFactory;
            // Only these two dependencies and the acquisition resolver are null-checked here; the
            // rest are stored as given.
            _pcGameLibraryStateModule = Require.NotNull(pcGameLibraryStateModule);
            _statePersister = Require.NotNull(statePersister);
            _encryptionManager = encryptionManager;

            // The acquisition resolver is handed to Host and kept in no field of this class.
            Host(Require.NotNull(acquisitionResolver));

            // The CreateStateAsync step must finish before CreateRecorderWrappers, because the
            // wrappers take _appLibraryModuleState and _installIntentAttributesManager, which that
            // step assigns.
            var recorderWrappers = WhenActive(phenotypeModule.FlagsController, userSettingsModule.Controller)
                .After(CreateStateAsync)
                .BlockingProvide(CreateRecorderWrappers)
                .DisposeOnInvalidated();

            // For now, the only controller we provide is the AppLibraryController
            Controller = WhenActive(recorderWrappers)
                .After(SetUpPcGameLibraryAsync)
                .JustProvide(this as IAppLibraryController);

            // Subscribes the module to updates in the set of problematic app packages.
            WhenActive(phenotypeModule.FlagsController, Controller)
                .AsyncCall(RefreshProblematicPackagesWhileActiveAsync);
        }

        /// <summary>
        /// Completes synchronously. The global recorder is read first because
        /// CreateAppLibraryModuleState passes it to the encryption wrapper for reporting read
        /// errors. The install intent manager is then built over the same observable, so its data
        /// is persisted with the rest of the state.
        /// </summary>
        private Task CreateStateAsync(
            IPhenotypeFlagsController phenotypeFlagsController,
            CancellationToken ct
        ) {
            _globalRecorderRef = _recorderModuleRef.GlobalRecorderLogger;
            _appLibraryModuleState = CreateAppLibraryModuleState(_dataStoreRef, _localAppDataDir, _globalRecorderRef);
            // Persisted Android libraries waiting to be claimed by
            // RecreateInstanceAppLibraryScope; any left unclaimed are dropped by
            // CleanUpUnlinkedInstanceAppLibraries.
            int androidUserLibraryCount = _appLibraryModuleState.GetCurrentState().AndroidGameLibraries.Count;
            _log.Info($"{androidUserLibraryCount} AndroidGameLibrary v{AppLibraryVersion3} instance(s) awaiting recreation");

            // The service guarantees that 'CreateStateAsync' will always run before 'CreateRecorderWrappers.'.
            // This ensures the proper initialization of '_installIntentAttributesManager.'
            _installIntentAttributesManager = _installIntentAttributesManagerFactory.Create(
                phenotypeFlagsController,
                _appLibraryModuleState
            );
            Host(_installIntentAttributesManager);

            return Task.CompletedTask;
        }

        AppLibraryModuleState IAppLibraryModuleTestInterface.GetModuleStateIgnoringUnpublishedStatus() {
            // Throws through Check.NotNull with "Module not ready" when called before
            // CreateStateAsync has assigned the state.
            return Check.NotNull(_appLibraryModuleState, "Module not ready").GetCurrentState();
        }

        /// <summary>
        /// Both wrappers get the same settings, flags, recorder, state and intent manager and
        /// differ only in app type. The Android one is also kept in a field, while the PC one
        /// reaches only the PC library through the returned struct.
        /// </summary>
        private RecorderWrappers CreateRecorderWrappers(
            IPhenotypeFlagsController phenotypeFlagsController,
            IUserSettingsController userSettingsController
        ) {
            _androidGameRecorderWrapper = _appLibraryRecorderWrapperFactory.Create(
                userSettingsController,
                phenotypeFlagsController,
                _globalRecorderRef,
                AppInstallDetails.Types.AppType.Android,
                _appLibraryModuleState,
                AppLibraryVersion3,
                _installIntentAttributesManager
            );
            var pcGameRecorderWrapper = _appLibraryRecorderWrapperFactory.Create(
                userSettingsController,
                phenotypeFlagsController,
                _globalRecorderRef,
                AppInstallDetails.Types.AppType.Pc,
                _appLibraryModuleState,
                AppLibraryVersion3,
                _installIntentAttributesManager
            );
            return new RecorderWrappers {
                AndroidGameRecorderWrapper = _androidGameRecorderWrapper,
                PcGameRecorderWrapper = pcGameRecorderWrapper
            };
        }

        /// <summary>
        /// Builds the PC library over the shared state. Its foreground request turns a window
        /// handle into the RequestForegroundControl event; the null-conditional invoke makes a
        /// missing subscriber a no-op.
        /// </summary>
        private Task SetUpPcGameLibraryAsync(
            RecorderWrappers rw,
            CancellationToken ct
        ) {
            _pcGameLibrary = _pcGameLibraryFactory.Create(
                _appLibraryModuleState,
                rw.PcGameRecorderWrapper,
                windowHandle => RequestForegroundControl?.Invoke(this, new AllowForegroundWindowArgs(windowHandle))
            );
            // Adopt binds the PC library's scope to this module's scope.
            Adopt(_pcGameLibrary.AsScope);

            // Gives the PC state module the same observable the PC library mutates, so both see
            // one PC games map.
            _pcGameLibraryStateModule.SetAppLibraryObservable(_appLibraryModuleState);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Value provided by the recorder stage. DisposeOnInvalidated calls Dispose, which disposes
        /// both wrappers and tolerates either being null.
        /// </summary>
        private readonly record struct RecorderWrappers : IDisposable {
            public AppLibraryRecorderWrapper AndroidGameRecorderWrapper { get; init; }
            public AppLibraryRecorderWrapper PcGameRecorderWrapper { get; init; }

            public void Dispose() {
                AndroidGameRecorderWrapper?.Dispose();
                PcGameRecorderWrapper?.Dispose();
            }
        }

        /// <summary>
        /// Identity of a problematic launch target. Equality uses name and version, so a new
        /// instance built at launch time, for example ("a", 3), matches the one loaded from flags.
        /// </summary>
        private class ProblematicPackage {
            internal string PackageName { get; init; }
            internal long VersionCode { get; init; }

            public override bool Equals(object obj) {
                if (obj is not ProblematicPackage other) {
                    return false;
                }

                return PackageName == other.PackageName && VersionCode == other.VersionCode;
            }

            public override int GetHashCode() {
                // Hashes the same two fields that Equals compares, so equal instances land in the
                // same HashSet bucket.
                return (PackageName, VersionCode).GetHashCode();
            }
        }

        public Scoped<IAppLibraryController> Controller { get; }
        /// <summary>
        /// Null before CreateStateAsync, since it returns the field directly.
        /// </summary>
        public IAsyncObservable<AppLibraryModuleState> ObservableAppLibraryModuleState => _appLibraryModuleState;
        public event EventHandler<AllowForegroundWindowArgs> RequestForegroundControl;

        /// <summary>
        /// When a dialog for a problematic PC game is being shown, this event is raised to indicate that PC game
        /// should show the details page for that package. The app is expected to switch to the PC games tab
        /// and display the details page for this package name.
        /// <br/>
        /// This event is raised either in result to the "Open details page" button being clicked or the game
        /// having been uninstalled by another process.
        /// </summary>
        public event EventHandler<OpenDetailsPageArgs> OpenDetailsPageRequested;

        /// <summary>
        /// Null until SetUpPcGameLibraryAsync has run.
        /// </summary>
        public IPcGameLibraryTestInterface PcGameLibraryTestInterface => _pcGameLibrary;

        /// <summary>
        /// Validates the package name first. On failure it records an attempt and a FailedArguments
        /// failure that share one fresh attempt id, then rethrows. Otherwise it applies the saved
        /// referrer and deep link and routes to the PC library or to the Android library for the
        /// request's id.
        /// </summary>
        public async Task<bool> InstallAsync(InstallGameRequest request) {
            try {
                Require.NotEmpty(request?.PackageName, "AppLibrary: Invalid install request specified: missing package name");
            } catch {
                // One GUID links the attempt record to the failure record that follows it.
                var attemptId = Guid.NewGuid();
                _androidGameRecorderWrapper.LogInstallAttempt(
                    null,
                    attemptId.ToString(),
                    AttemptEventSourceWrapper.Types.AttemptEventSource.Rpc,
                    request?.DebugRequest ?? false,
                    request?.DeriveAcquisitionState(),
                    null,
                    null,
                    default,
                    default
                );
                _androidGameRecorderWrapper.LogInstallFailure(FailureReasonWrapper.Types.FailureReason.FailedArguments,
                                                              null,
                                                              attemptId.ToString(),
                                                              request?.DebugRequest ?? false,
                                                              request?.DeriveAcquisitionState(),
                                                              null,
                                                              null,
                                                              default,
                                                              default);
                // Rethrows the original validation exception, so the caller sees the failure
                // rather than a false result.
                throw;
            }

            _log.Info($"Received request to install game {request.PackageName}");
            // Runs only after validation because it reads PackageName; a saved referrer replaces
            // whatever the request carried.
            RestoreSavedReferrer(request);
            // A missing saved deep link becomes an empty string rather than null.
            request.DeepLinkUrl = _installIntentAttributesManager.GetDeepLink(request.PackageName) ?? "";

            // If no Android library exists for the request's id, GetAppControllerInternal throws
            // ArgumentException when the scope is evaluated.
            return await WhenActive(GetAppControllerInternal(
                request?.Platform == Platform.Pc, AppLibraryId.FromRequest(request)))
                .AsyncReturn((controller, _) => controller.InstallAsync(request));
        }

        /// <summary>
        /// Resolves the library scope first, then the per-package controller scope inside it;
        /// appLibraryId is only used for Android lookups.
        /// </summary>
        public Scoped<ISingleLibraryAppController> GetAppController(
            string packageName, bool isPcGame, AppLibraryId appLibraryId = null) {
            return
                WhenActive(GetAppControllerInternal(isPcGame, appLibraryId))
                    .BlockingProvideFrom(controller => controller.GetAppController(packageName));
        }

        /// <summary>
        /// PC requests ignore the id and get the single PC library. Android requests look the id up
        /// in the dictionary when the scope is evaluated, and an unknown id throws
        /// ArgumentException.
        /// </summary>
        private Scoped<IGameLibraryController> GetAppControllerInternal(bool isPcGame, AppLibraryId appLibraryId) {
            return WhenActive(() => {
                if (isPcGame) {
                    return _pcGameLibrary;
                }

                if (!_androidGameLibraryControllers.TryGetValue(appLibraryId, out var androidGameLibraryController)) {
                    throw new ArgumentException($"Game library controller for {appLibraryId} not found.");
                }

                return androidGameLibraryController;
            });
        }

        /// <summary>
        /// Validation mirrors InstallAsync, but the failure records carry no attempt id or package.
        /// The routed call uses BlockingReturn because CancelInstall is synchronous.
        /// </summary>
        async Task<bool> IAppLibraryController.CancelInstallAsync(CancelInstallRequest request) {
            _log.Info($"Received cancel install request for {request?.PackageName}.");
            try {
                Require.NotEmpty(request?.PackageName, "AppLibrary: Invalid cancel install request specified: missing package name");
            } catch {
                _androidGameRecorderWrapper.LogCancelInstallAttemptWithoutDownloadPercentage(null, null);
                _androidGameRecorderWrapper.LogCancelInstallFailure(
                    FailureReasonWrapper.Types.FailureReason.FailedArguments,
                    null,
                    null
                );
                throw;
            }

            return await WhenActive(
                GetAppControllerInternal(request?.Platform == Platform.Pc, AppLibraryId.FromRequest(request)))
                .BlockingReturn(
                    controller => controller.CancelInstall(request)
                );
        }

        /// <summary>
        /// Always routes to the Android library for the request's id (isPcGame is false) and does
        /// no validation of its own.
        /// </summary>
        async Task<bool> IAppLibraryController.UpdateGameAsync(UpdateGameRequest request) {
            return await WhenActive(GetAppControllerInternal(false, AppLibraryId.FromRequest(request)))
                .AsyncReturn((controller, _) => controller.UpdateGameAsync(request));
        }

        /// <summary>
        /// Any exception, including a missing package name, is caught and becomes
        /// LaunchGameResult.Failed rather than being rethrown. Success returns true early.
        /// IsAlreadyRunning and LaunchWasNotAttempted return false quietly, and every other result
        /// shows the launch-failed dialog before returning false.
        /// </summary>
        async Task<bool> IAppLibraryController.LaunchAsync(LaunchGameRequest request) {
            // Stays empty if validation throws, so the later error logs show an empty name in the
            // parentheses.
            var proposedGameAppName = "";
            LaunchGameResult result;
            try {
                proposedGameAppName = Require.NotEmpty(request?.PackageName,
                                                       "AppLibrary: Invalid launch request specified: missing package name");

                _log.Info($"Received launch request for {request.PackageName}.");
                RestoreSavedReferrer(request);
                request.DeepLinkUrl = _installIntentAttributesManager.GetDeepLink(request.PackageName) ?? "";

                var appLibraryId = AppLibraryId.FromRequest(request);
                // Fills the profile only when the request names a library and the caller supplied
                // no profile; with no callback set, it stays null.
                if (appLibraryId is not null && request.UserProfile is null) {
                    request.UserProfile = GetUserProfile(appLibraryId);
                }

                result =
                    await WhenActive(
                        GetAppControllerInternal(request?.Platform == Platform.Pc, AppLibraryId.FromRequest(request)))
                        .AsyncReturn(
                        (controller, _) => LaunchInternalAsync(request, controller)
                    );
                if (result == LaunchGameResult.Success) {
                    _log.Info($"({proposedGameAppName}): Launched successfully");
                    return true;
                }
            } catch (Exception ex) {
                _log.Error($"Launch game request for {request?.PackageName} failed due to error: {ex:full}");
                result = LaunchGameResult.Failed;
            }

            if (result == LaunchGameResult.Failed) {
                _log.Error($"({proposedGameAppName}): Launch failed.");
            } else {
                _log.Error($"({proposedGameAppName}): Launch failed with {result}");
            }

            // LaunchWasNotAttempted is what the problematic-package check returns when the user
            // does not proceed, so these two results get no failure dialog.
            if (result == LaunchGameResult.IsAlreadyRunning || result == LaunchGameResult.LaunchWasNotAttempted) {
                return false;
            }

            // An absent request or title gives an empty title in the dialog.
            await _libraryDialogServiceRef.ShowLaunchFailedDialogAsync(request?.Title ?? "", result);
            return false;
        }

        /// <summary>
        /// A saved referrer always replaces the request's value; with none saved, the request is
        /// left untouched. Traces: request "x" and saved "y" log a warning and set "y"; request ""
        /// and saved "y" log info and set "y"; request "y" and saved "y" log info and keep "y".
        /// </summary>
        private void RestoreSavedReferrer(IHasGameInstallReferrerRequest request) {
            var referrer = _installIntentAttributesManager.GetReferrer(request.PackageName);
            if (referrer is null) {
                return;
            }

            // Overwrite the existing game install referrer if necessary, and log it.
            if (request.GameInstallReferrer != "" && !referrer.Equals(request.GameInstallReferrer)) {
                _log.Warn($"Overwriting {request.GetType().Name} referrer {request.GameInstallReferrer} ",
                          $"with {referrer}.");
            } else if (referrer != "") {
                _log.Info($"Setting {request.GetType().Name} referrer as {referrer}.");
            }

            request.GameInstallReferrer = referrer;
        }

        private async Task<LaunchGameResult> LaunchInternalAsync(LaunchGameRequest request,
                                                                 IGameLibraryController gameController) {
            // The problematic-package gate runs before the controller's launch; a false result
            // means the controller is never asked to launch.
            if (!await CheckProblematicPackageAsync(request)) {
                return LaunchGameResult.LaunchWasNotAttempted;
            }

            return await gameController.LaunchAsync(request);
        }

        /// <return>true if launch should be attempted, false if OpenDetails or CancelLaunch</return>
        private async Task<bool> CheckProblematicPackageAsync(LaunchGameRequest request) {
            if (request.Platform != Platform.Android) {
                return true;
            }

            // Reads the persisted state snapshot, not the library controller, to find the
            // installed version and title.
            var singleApp = GetSingleApp(
                AppLibraryId.FromRequest(request),
                request.PackageName
            );

            var installedApp = singleApp?.InstalledApp;
            if (installedApp is null) {
                _log.Warn($"Could not fetch app for {request.PackageName}");
                return true;
            }

            var gameTitle = singleApp.GetTitle();
            var versionCode = installedApp.VersionCode;

            if (string.IsNullOrEmpty(gameTitle)) {
                _log.Warn($"{request.PackageName} has no app title");
                return true;
            }

            var package = new ProblematicPackage { PackageName = request.PackageName, VersionCode = versionCode };
            if (!_problematicPackages.Contains(package)) {
                return true;
            }

            // Only the "{GAME_TITLE}" placeholder in the resource header is substituted.
            var warningDialogHeader = StringResources.ProblematicPackageDialogHeader.Replace("{GAME_TITLE}",
                 gameTitle);

            var warningDialog = new DialogModel {
                Header = warningDialogHeader,
                Body = StringResources.ProblematicPackageDialogBody,
                PrimaryAction = StringResources.ProblematicPackageOpenDetailsButton,
                SecondaryAction = StringResources.ProblematicPackageOpenAppButton,
                HasTitlebar = true
            };

            // The dialog is recorded as shown before the user answers.
            LogShowProblematicPackageDialog(package.PackageName, package.VersionCode);

            DialogOutcome outcome;
            try {
                // Shows the dialog within the per-app controller's scope, so the dialog's token
                // follows that app's scope.
                outcome = await WhenActive(
                        GetAppController(
                            request.PackageName,
                            request.Platform == Platform.Pc,
                            AppLibraryId.FromRequest(request)
                        ))
                    .AsyncReturn(token => _dialogServiceRef.ShowThemedDialogAsync(warningDialog, token));
            } catch (ScopeInvalidatedException) {
                _log.Warn(
                    $"Scope for ${request.PackageName} was invalidated while showing the dialog");
                // A scope invalidated while the dialog is open is treated as a decision not to
                // launch.
                return false;
            }

            // Also throws for any outcome it cannot map, before the switch below is reached.
            LogProblematicPackageOutcome(package.PackageName, package.VersionCode, outcome);

            // PrimaryClose comes from the open-details button and uninstalls the game, then asks
            // for the details page. Secondary launches anyway. SecondaryClose dismisses the dialog
            // without launching.
            switch (outcome) {
                case DialogOutcome.PrimaryClose:
                    await UninstallGameAndOpenDetailsAsync(request.PackageName, request.Platform);
                    return false;
                case DialogOutcome.Secondary:
                    return true;
                case DialogOutcome.SecondaryClose:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The record field is an int, so the long version code is narrowed by the cast; an absent
        /// name is recorded as an empty string.
        /// </summary>
        private void LogShowProblematicPackageDialog(string packageName, long versionCode) {
            var details = new RecordDetails {
                PackageDetails = new PackageDetails {
                    PackageName = packageName ?? "",
                    VersionCode = (int)versionCode
                }
            };
            _log.Info($"Showing dialog for {packageName} v{versionCode}: ");
            _globalRecorderRef.LogInstantEvent(BattlestarEventCode.ProblematicPackageDialogRendered, details);
        }

        /// <summary>
        /// Maps the dialog outcome to the recorded enum, then records it; an unknown outcome throws
        /// ArgumentOutOfRangeException before anything is recorded.
        /// </summary>
        private void LogProblematicPackageOutcome(string packageName, long versionCode, DialogOutcome outcome) {
            var dialogOutcome = outcome switch {
                DialogOutcome.PrimaryClose => ProblematicPackageDialogOutcome.GoToDetails,
                DialogOutcome.Secondary => ProblematicPackageDialogOutcome.OpenApp,
                DialogOutcome.SecondaryClose => ProblematicPackageDialogOutcome.Dismiss,
                _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null)
            };

            var details = new RecordDetails {
                PackageDetails = new PackageDetails {
                    PackageName = packageName ?? "",
                    VersionCode = (int)versionCode
                },
                ProblematicPackageDetails = new ProblematicPackageDialogDetails {
                    Outcome = dialogOutcome
                }
            };

            _log.Info($"Dialog outcome for {packageName} v{versionCode}: ",
                      $"{Enum.GetName(dialogOutcome.GetType(), dialogOutcome)}");
            _globalRecorderRef.LogInstantEvent(BattlestarEventCode.ProblematicPackageDialogOutcome, details);
        }

        /// <summary>
        /// A null id means the system user library. A missing library or package logs an error and
        /// returns null, which the caller treats as permission to launch.
        /// </summary>
        private SingleApp GetSingleApp(AppLibraryId appLibraryId, string packageName) {
            appLibraryId ??= AppLibraryModuleState.SysUserLibraryId;

            if (!_appLibraryModuleState.GetCurrentState().AndroidGameLibraries.TryGetValue(appLibraryId,
                    out var androidGameLibraryState)) {
                _log.Error($"Couldn't find game library {appLibraryId}");
                return null;
            }

            if (!androidGameLibraryState.AndroidGames.TryGetValue(packageName,
                    out var existingSingleApp)) {
                _log.Error($"Couldn't fetch ${packageName} from library ${appLibraryId}");
                return null;
            }

            return existingSingleApp;
        }

        /// <summary>
        /// Uninstalls the package from every Android library where it is installed, not only the
        /// one that launched it, awaiting each in turn. The details-page event is raised afterwards
        /// even if no library had the package.
        /// </summary>
        private async Task UninstallGameAndOpenDetailsAsync(string packageName, Platform platform) {
            foreach (var (appLibraryId, gameController) in _androidGameLibraryControllers
                         .Where(e => e.Value.IsAppInstalled(packageName))) {
                var uninstallRequest = new UninstallGameRequest {
                    AndroidAppLibraryId = appLibraryId.AsExplicitString(),
                    PackageName = packageName,
                    Platform = platform
                };
                await WhenActive(gameController.GetAppController(packageName))
                    .AsyncCall((c, _) => c.UninstallAsync(uninstallRequest));
            }

            OpenDetailsPageRequested?.Invoke(this, new OpenDetailsPageArgs(packageName));
        }

        /// <summary>
        /// Loads the set once, then reloads it on every flags refresh until ct is cancelled. The
        /// finally block removes the handler, so a cancelled module stops reacting to flag changes.
        /// </summary>
        private async Task RefreshProblematicPackagesWhileActiveAsync(
            IPhenotypeFlagsController phenotypeFlagsController,
            CancellationToken ct
        ) {
            RefreshProblematicPackages(phenotypeFlagsController);

            void OnFlagsRefreshed(object sender, EventArgs args) {
                RefreshProblematicPackages(phenotypeFlagsController);
            }

            phenotypeFlagsController.OnFlagsRefreshed += OnFlagsRefreshed;

            try {
                // Never finishes on its own; cancellation ends the wait by throwing, which still
                // runs the finally.
                await Task.Delay(Timeout.InfiniteTimeSpan, ct);
            } finally {
                phenotypeFlagsController.OnFlagsRefreshed -= OnFlagsRefreshed;
            }
        }

        /// <summary>
        /// Parses the flag string into a fresh set and swaps it in. Entries are not trimmed before
        /// splitting, so surrounding spaces stay in the package name. An empty flag gives one empty
        /// entry with a single part, so the set ends up empty. Duplicate pairs collapse in the
        /// HashSet.
        /// </summary>
        private void RefreshProblematicPackages(
            IPhenotypeFlagsController phenotypeFlagsController
        ) {
            var rawPackagesData = phenotypeFlagsController.Flags.AppLibraryFeature.ProblematicAppPackages;
            _log.Info($"Loading packages for dialog: ${rawPackagesData}");

            var rawPackages = rawPackagesData.Split(ProblematicPackageSeparator);

            var packages = new HashSet<ProblematicPackage>();
            foreach (var rawTuple in rawPackages) {
                var tuple = rawTuple.Split(ProblematicTupleSeparator);
                if (tuple.Length == 2 && long.TryParse(tuple[1], out var versionCode)) {
                    packages.Add(new ProblematicPackage { PackageName = tuple[0], VersionCode = versionCode });
                }
            }

            _log.Info($"Loaded {packages.Count} packages");
            // The swap replaces the reference, so a launch in progress keeps reading the set it
            // already holds.
            _problematicPackages = packages;
        }

        /// <summary>
        /// Allowed only before cleanup. It returns an invalidated scope for an id with no persisted
        /// state or an id already created. Otherwise it builds the library and returns a scope that
        /// provides the id while the user scope is active.
        /// </summary>
        Scoped<AppLibraryId> IAppLibraryController.RecreateInstanceAppLibraryScope(AppLibraryId appLibraryId,
            Scoped<IAndroidUserController> androidUserScope) {
            Require.False(_isRestorationCompleted.Value, message: $"{nameof(IAppLibraryController.RecreateInstanceAppLibraryScope)} must not be called after {nameof(IAppLibraryController.CleanUpUnlinkedInstanceAppLibraries)}");

            if (!_appLibraryModuleState.GetCurrentState().AndroidGameLibraries.ContainsKey(appLibraryId)) {
                _log.Warn($"No persisted data for library {appLibraryId}");
                return Scoped<AppLibraryId>.Invalidated;
            }

            if (_androidGameLibraryControllers.ContainsKey(appLibraryId)) {
                _log.Warn($"Unexpected repeated call to recreate library {appLibraryId}");
                return Scoped<AppLibraryId>.Invalidated;
            }

            CreateAndroidGameLibrary(appLibraryId, androidUserScope);

            return WhenActive(androidUserScope).JustProvide(appLibraryId);
        }

        /// <summary>
        /// CompareAndSet makes a second call throw and flips the flag that switches the module from
        /// recreating libraries to creating new ones.
        /// </summary>
        void IAppLibraryController.CleanUpUnlinkedInstanceAppLibraries() {
            Require.True(_isRestorationCompleted.CompareAndSet(false, true),
                         $"{nameof(IAppLibraryController.CleanUpUnlinkedInstanceAppLibraries)} cannot be called multiple times");

            using var mutation = _appLibraryModuleState.Mutate(out var mutable, default, true);

            // During the startup process, we create AndroidGameLibraryStates for each android user scope found
            // in the persistent storage.
            // It is **required** that all stale libraries are removed at this stage,
            // otherwise they would contaminate our user game library data.
            var androidGameLibraryCount = mutable.AndroidGameLibraries.Count;
            // The log treats any entries still visible in the outer state at this point as
            // unlinked; zero means each persisted library was claimed.
            if (androidGameLibraryCount == 0) {
                _log.Info($"All AndroidGameLibrary states reused by recreated libraries");
                return;
            }

            _log.Info($"Cleaning up {androidGameLibraryCount} unlinked AndroidGameLibrary state(s)");
            // Removes every entry the outer mutation still shows; the surrounding using publishes
            // the change when the method returns.
            mutable.AndroidGameLibraries.Clear();
        }


        (AppLibraryId, Scoped<AppLibraryId>) IAppLibraryController.CreateInstanceAppLibrary(
            Scoped<IAndroidUserController> androidUserScope,
            AndroidUserToken androidUserToken
        ) {
            // Must follow cleanup. The system user token maps to the fixed system id and other
            // tokens are converted directly; an id that already has a controller throws instead of
            // being replaced.
            Require.True(_isRestorationCompleted.Value, message: $"{nameof(IAppLibraryController.CreateInstanceAppLibrary)} must not be called before {nameof(IAppLibraryController.CleanUpUnlinkedInstanceAppLibraries)}");

            var appLibraryId = androidUserToken == AndroidUsersConstants.SystemUserToken
                ? AppLibraryModuleState.SysUserLibraryId
                // See "AppLibraryModuleState.WeakTypedLibraryIdAsStringKeys".
                : AppLibraryId.DangerousFromAndroidUserToken(androidUserToken);

            Require.False(_androidGameLibraryControllers.ContainsKey(appLibraryId),
                          message: $"Library {appLibraryId} already exists, cannot create");

            CreateAndroidGameLibrary(appLibraryId, androidUserScope);

            return (appLibraryId, WhenActive(androidUserScope).JustProvide(appLibraryId));
        }

        /// <summary>
        /// Replaces any earlier callback; passing null turns profile filling off.
        /// </summary>
        void IAppLibraryController.SetUserProfileProviderCallback(Func<AppLibraryId, UserProfile> userProfileProviderCallback) {
            _userProfileProviderCallback = userProfileProviderCallback;
        }

        private UserProfile GetUserProfile(AppLibraryId appLibraryId) {
            return _userProfileProviderCallback?.Invoke(appLibraryId);
        }

        /// <summary>
        /// Holds the state lock for the whole method, so the existence check, insert, split and
        /// controller registration cannot interleave with another caller locking the same SyncRoot.
        /// It overwrites any dictionary entry for the id, so callers check for duplicates first.
        /// </summary>
        private void CreateAndroidGameLibrary(AppLibraryId appLibraryId,
                                              Scoped<IAndroidUserController> androidUserScope) {
            // Technically, the following is being called from the following three contexts
            // * Inside the scope
            // * From a test
            // * During outer initialisation
            // Since we are calling lining the observable created at this point,
            // It is useful to pin the observable when we are doing this.
            // Thus, we don't have to worry about these conditions.
            using var moduleStateSyncRoot = Lock.On(_appLibraryModuleState.SyncRoot);

            // When creating a new library instance, first we create an android user state object for ourselves
            // This is will be proactively be used by the library instance.
            // The game library controller relies on the existence of the android user state object.
            if (_appLibraryModuleState.GetCurrentState().AndroidGameLibraries.ContainsKey(appLibraryId)) {
                _log.Info($"Creating library {appLibraryId} using existing state");
            } else {
                _log.Info($"Creating new library {appLibraryId}");

                // The inner mutation is disposed before SplitControl, so the new entry is
                // published before the split reads it.
                using (_appLibraryModuleState.Mutate(out var appLibraryModuleState)) {
                    appLibraryModuleState.AndroidGameLibraries[appLibraryId] =
                        new AndroidGameLibraryState { LibraryId = appLibraryId };
                }
            }

            // Gives the library its own observable over its entry. When control is returned, the
            // callback drops the controller from the dictionary and, if the state may have
            // changed, stamps the outer modification time in Unix milliseconds.
            var libraryState =
                _appLibraryModuleState.SplitControl(state => state.AndroidGameLibraries[appLibraryId],
                                                    onReturn: (splitContext, returnContext) => {
                                                        using var outerMutation =
                                                            _appLibraryModuleState.Mutate(out var outerMutable);

                                                        // Remove reference to what has become an orphan state.
                                                        _androidGameLibraryControllers.TryRemove(appLibraryId,
                                                            out var _);

                                                        // Timestamp the changes we made to the state.
                                                        if (ReturnControlMode.ReturnMayHaveChanged.Equals(returnContext)) {
                                                            outerMutable.LastModificationTimestampMs =
                                                                _clock.UtcNow.ToUnixTimeMilliseconds();
                                                        }
                                                    }
                );

            // If the game library object is being restored from persistent storage,
            // their libraryId field won't be set.
            if (libraryState.GetCurrentState().LibraryId is null) {
                using var libraryStateMutation = libraryState.Mutate(out var libraryStateMutable);
                libraryStateMutable.LibraryId = appLibraryId;
            }

            var controller =
                _gameLibraryControllerFactory.Create(libraryState, androidUserScope, _appLibraryModuleState,
                                                     _installIntentAttributesManager);
            // Registered before Adopt, so routing can find the controller as soon as its scope is
            // bound to the module.
            _androidGameLibraryControllers[appLibraryId] = controller;
            Adopt(controller.AsScope);
        }

        /// <summary>
        /// Builds the observable from stored bytes and starts persisting it. Loading tries three
        /// things in order: empty data gives fresh state; decrypted data is parsed and upgraded;
        /// the raw bytes are parsed as plain protobuf. Only when all of these fail does it start
        /// from fresh state.
        /// </summary>
        private MutableProtoObservable<AppLibraryModuleState> CreateAppLibraryModuleState(IDataStore dataStoreRef,
            string localAppDataDir,
            IRecorderLogger recorderRef) {
            var encryptionManager = _encryptionManager ??
                new EncryptionManagerWrapper(localAppDataDir, EncryptionKeyFileName,
                                             EncryptionManager.ReadErrorDescriptor.AppLibraryCacheFileReadErrors,
                                             recorderRef);
            // Runs before LoadState, because both Decrypt and the later Encrypt use this manager.
            encryptionManager.Initialize();

            AppLibraryModuleState LoadState() {
                var localTransaction = dataStoreRef.LoadAppLibrary();

                var stateData = localTransaction.AppLibraryState;
                if (stateData.Length == 0) {
                    _log.Info($"Parsing AppLibrary cache: no persisted app library state.");
                    return new AppLibraryModuleState();
                }

                try {
                    return ParseAndUpgradeFrom(encryptionManager.Decrypt(stateData));
                } catch (Exception ex) {
                    _log.Error($"Parsing AppLibrary cache error {ex}");
                }

                // Even if encryption fails, the code should recover.
                // This code exists to avoid irrecoverable loss of user data.
                try {
                    // The same parse and upgrade as above, applied to the undecrypted bytes.
                    return ParseAndUpgradeFrom(stateData);
                } catch (Exception e) {
                    _log.Error($"Parsing AppLibrary cache fallback error {e}");
                }

                _log.Warn($"AppLibrary cache cannot restore, starting fresh.");
                return new AppLibraryModuleState();
            }

            var state = new MutableProtoObservable<AppLibraryModuleState>(currentState: LoadState());

            // Serializes each state handed over by the persister into a buffer of exactly
            // CalculateSize bytes, encrypts it and replaces the stored row.
            Task Persist(AppLibraryModuleState state) {
                var activeGameTotal = state.AndroidGameLibraries.Values.Sum(static v => v.AndroidGames.Count);
                _log.Info($"Cache persisting {state.AndroidGameLibraries.Count} android users' game library,",
                          $" {activeGameTotal} android games.",
                          $" {state.PcGames.Count} PC games.");

                var replacement = new byte[state.CalculateSize()];

                state.WriteTo(new CodedOutputStream(replacement));

                return dataStoreRef.ReplaceAppLibraryAsync(new AppLibraryRowData {
                    AppLibraryState = encryptionManager.Encrypt(replacement)
                });
            }

            // The persister keeps writing changes of this observable until the module shutdown
            // token is cancelled.
            _statePersister.Run(state, Persist, ModuleShutdownToken);

            return state;
        }

        /// <summary>
        /// Upgrades a parsed state in place. The weak-typed library under the empty key moves to
        /// the system library only when it has games and the system library has no games and no
        /// user activity; that key is removed either way. Deprecated Android maps move into the
        /// system library and deprecated PC apps into PcGames. Missing activity timestamps are then
        /// derived, and each LibraryId is made to match its key.
        /// </summary>
        internal static AppLibraryModuleState ParseAndUpgradeFrom(byte[] stateData) {
            var state = AppLibraryModuleState.Parser.ParseFrom(stateData);

            // Upgrade the DB schema and replace the known game libraries with a more precise structure.
            // Subsequent saves will persist the new structure.
            // Not having to handle legacy structures throughout the application make the transition smooth.

            // Many of these were left empty originally,
            // and it is safe to discard them for a standard non-rollback upgrade.
            if (state.WeakTypedAndroidGameLibraries.TryGetValue(string.Empty, out var weakTypedLibrary)) {
                if (weakTypedLibrary.AndroidGames.Count > 0) {
                    if (!state.AndroidGameLibraries.ContainsKey(AppLibraryModuleState.SysUserLibraryId)) {
                        state.AndroidGameLibraries[AppLibraryModuleState.SysUserLibraryId] =
                            new AndroidGameLibraryState {
                                LibraryId = AppLibraryModuleState.SysUserLibraryId
                            };
                    }

                    var existingLibrary = state.AndroidGameLibraries[AppLibraryModuleState.SysUserLibraryId];
                    // Copies over only when the system library has no games and no activity;
                    // otherwise the weak-typed games are discarded when the key is removed.
                    if (existingLibrary?.AndroidGames is { Count: 0 } &&
                        existingLibrary.UserActivity == null) {
                        _log.Info($"Copying game library with empty key.");
                        state.AndroidGameLibraries[AppLibraryModuleState.SysUserLibraryId] = weakTypedLibrary;
                    }
                }


                state.WeakTypedAndroidGameLibraries.Remove(string.Empty);
            }

            // Creates the system library before the two loops below index it, which would
            // otherwise fail with a missing key.
            if (state?.AppsDeprecated.Count > 0 ||
                state?.AndroidGamesDeprecated.Count > 0) {
                if (!state.AndroidGameLibraries.ContainsKey(AppLibraryModuleState.SysUserLibraryId)) {
                    state.AndroidGameLibraries[AppLibraryModuleState.SysUserLibraryId] =
                        new AndroidGameLibraryState { LibraryId = AppLibraryModuleState.SysUserLibraryId };
                }
            }

            foreach (var app in state.AppsDeprecated) {
                state.AndroidGameLibraries[AppLibraryModuleState.SysUserLibraryId]
                    .AndroidGames[app.PackageName] = app;
            }

            state.AppsDeprecated.Clear();

            // Runs after the AppsDeprecated loop, so for a shared package name the
            // AndroidGamesDeprecated entry wins.
            foreach (var key in state.AndroidGamesDeprecated.Keys) {
                state.AndroidGameLibraries[AppLibraryModuleState.SysUserLibraryId]
                    .AndroidGames[key] = state.AndroidGamesDeprecated[key];
            }

            state.AndroidGamesDeprecated.Clear();

            if (state.PcAppsDeprecated.Count != 0) {
                foreach (var app in state.PcAppsDeprecated) {
                    state.PcGames[app.PackageName] = app;
                }

                state.PcAppsDeprecated.Clear();
            }

            // Game libraries are being reorganized into per-android-user-scoped collections.
            // The timestamp of latest games launched from each game library is saved above into
            // the individual UserActivity field, so that it can be restored later in this module.
            // However, in the process of reorganization, some legacy information may not be available
            // in the objects, so we're accounting for it here.

            // If the activity timestamp is not recorded, then we're seeing a legacy pending state.
            if (state.UserActivity == null) {
                // Seeding with 0 keeps Max from throwing on empty collections. Example: PC
                // timestamps [5] and Android libraries [[3, 9], []] give max(0, 5) = 5, then
                // max(5, 9, 0) = 9, so UserActivity becomes 9.
                long maxTimestamp =
                    new[] { 0L }.Concat(state.PcGames.Values.Select(static app => app.ToLastLaunchedTimestampMs())).Max();
                maxTimestamp = new[] { maxTimestamp }.Concat(
                    state.AndroidGameLibraries.Values.Select(static v =>
                        new[] { 0L }.Concat(v.AndroidGames.Values.Select(static app => app.ToLastLaunchedTimestampMs()))
                            .Max())
                ).Max();
                // When every timestamp is 0 or there are no games, top-level UserActivity stays
                // null.
                if (maxTimestamp != 0) {
                    state.UserActivity = new UserActivity { LastGameLaunchTimestampMs = maxTimestamp };
                }
            }

            foreach (var androidUserLibraryState in state.AndroidGameLibraries.Values) {
                // Each library without activity gets its latest game launch, or 0 when it has no
                // games, so every library leaves here with non-null UserActivity.
                if (androidUserLibraryState.UserActivity == null) {
                    androidUserLibraryState.UserActivity =
                        new UserActivity {
                            LastGameLaunchTimestampMs = new[] { 0L }.Concat(
                                    androidUserLibraryState.AndroidGames.Values.Select(
                                        static app => app.ToLastLaunchedTimestampMs()))
                               .Max()
                        };
                }
            }

            // The map key is taken as the true id, correcting entries whose stored LibraryId
            // differs or is unset.
            foreach (var (libraryId, androidUserLibraryState) in state.AndroidGameLibraries) {
                if (libraryId != androidUserLibraryState.LibraryId) {
                    androidUserLibraryState.LibraryId = libraryId;
                }
            }

            return state;
        }

        /// <summary>
        /// Forwards the reason to every Android library controller; the PC library is not reset
        /// here.
        /// </summary>
        public void ResetAndroidLibrary(HostSystemStateWrapper.Types.HostSystemState reason) {
            foreach (var gameLibraryController in _androidGameLibraryControllers.Values) {
                gameLibraryController.ResetLibrary(reason);
            }
        }

        /// <summary>
        /// Runs only while the module is active and blocks until the manager has saved the
        /// attributes; null arguments are passed through unchanged.
        /// </summary>
        public void SaveInstallIntentAttributes(string packageName, string referrer = null, string deepLink = null, bool? isPurchasedThroughBattlestar = null) {
            WhenActive().BlockingCall(() =>
                _installIntentAttributesManager.SaveAttributes(packageName, referrer, deepLink,
                    isPurchasedThroughBattlestar));
        }

        /// <summary>
        /// Waits on Controller, which becomes active only after CreateStateAsync has assigned the
        /// intent manager.
        /// </summary>
        public async Task<string> GetSavedInstallIntentAttributeReferrerAsync(string packageName) {
            return await WhenActive(Controller)
                .BlockingReturn(_ => _installIntentAttributesManager.GetReferrer(packageName));
        }
    }
}
