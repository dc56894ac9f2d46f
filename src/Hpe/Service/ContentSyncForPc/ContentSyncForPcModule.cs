/*
 * Watches the foreground instance, the legacy PC game library and the PC game library associated
 * with the foreground instance, and sends their installed or uninstalling packages to the gateway
 * as a content sync request. Once the module is active, an observation loop combines the three
 * observables into AccountLibraryData and reduces each value to ContentSyncData. After the stage
 * is visible, the loop receives only values that HasContentChanged reports as changed. For each
 * received value whose legacy library status is Updated, it resolves an authenticated account
 * scope for the foreground instance and runs PerformContentSyncForPcAsync, which records started,
 * success or failure events. Two test hooks expose when the loop first yields and when the
 * combined observable is idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Google.Play.Games.Service.Recorder.API;
using PcGameLibraryState = Google.Play.Games.Service.PcGameLibrary.Api.PcGameLibraryState;

namespace Google.Hpe.Service.ContentSyncForPc
{
    /// <summary>
    /// A module that triggers content syncs based on PC game library changes.
    /// </summary>
    public sealed class ContentSyncForPcModule
        : Module<BssStages.Runnable>,
            IContentSyncForPcModuleTestInterface,
            IContentSyncForPcModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IPcGameLibraryStateModule _pcGameLibraryStateModule;
        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly IInstancesModule _instancesModule;
        private readonly IStageManager _stageManager;
        private readonly IRecorderModule _recorderModule;
        /// <summary>
        /// Completed by the observation loop on its first received value and awaited only through
        /// the test interface; RunContinuationsAsynchronously keeps awaiting code from running
        /// inline inside TrySetResult on the loop's thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> _pcGameLibraryObservationStartedSource =
            new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously
            );
        /// <summary>
        /// Null until ObserveChangesToPcGameLibraryStateAsync assigns it, so WaitUntilIdleAsync
        /// needs the observation to have started first.
        /// </summary>
        private IAsyncObservable<AccountLibraryData> _combinedObservable;

        public ContentSyncForPcModule(
            IGatewayClientModule gatewayClientModule,
            IPcGameLibraryStateModule pcGameLibraryStateModule,
            IInstancesModule instancesModule,
            IStageManager stageManager,
            IRecorderModule recorderModule
        )
            : base()
        {
            _gatewayClientModule = Require.NotNull(gatewayClientModule);
            _pcGameLibraryStateModule = Require.NotNull(pcGameLibraryStateModule);
            _instancesModule = Require.NotNull(instancesModule);
            _stageManager = Require.NotNull(stageManager);
            _recorderModule = Require.NotNull(recorderModule);

            // Hands the observation loop to WhenActive().AsyncCall, which supplies the
            // CancellationToken the loop runs with.
            WhenActive()
                .AsyncCall(ObserveChangesToPcGameLibraryStateAsync);
        }

        /// <summary>
        /// Record the content sync start/success/failure, after (if otherwise) checking preconditions.
        /// </summary>
        private async Task PerformContentSyncForPcAsync(
            Scoped<IAuthenticatedAccountController> authenticatedScopedAccount,
            ICollection<PackageInfo> installedPackages
        )
        {
            // Logged outside the try block and before the scope check, so an invalidated scope
            // still produces a started event followed by a failed one.
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                BattlestarEventCode.ContentSyncForPcRequestStarted
            );

            _log.Info("Initiating content sync for Pc...");

            try
            {
                // An invalidated scope is returned when the foreground instance could not be
                // found. It is recorded as a failure with InvalidAuthenticatedAccount rather than an
                // exception HResult.
                if (authenticatedScopedAccount.IsInvalidated)
                {
                    _log.Warn("Content sync failed: Authenticated account scope is invalidated.");
                    _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptor(
                        BattlestarEventCode.ContentSyncForPcFailed, (long)ContentSyncForPcFailureReason.InvalidAuthenticatedAccount);
                    // Returning inside the try skips the success event below.
                    return;
                }

                // The gateway call runs inside WhenActive on the account scope, which passes the
                // controller and an invalidation token; the response is discarded, so reaching the
                // next statement without an exception is what counts as success.
                var _ = await WhenActive(authenticatedScopedAccount)
                    .AsyncReturn(async (authenticatedAccountController, invalidationToken) =>
                    {
                        return await _gatewayClientModule.PerformContentSyncForPcAsync(
                            GenerateContentSyncForPcRequest(installedPackages),
                            authenticatedAccountController,
                            invalidationToken);
                    });

                _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                    BattlestarEventCode.ContentSyncForPcSuccess
                );
            }
            catch (Exception exception)
            {
                // Any exception from the scope or the gateway call, including cancellation, ends
                // here and is not rethrown, so the observation loop that awaits this method goes
                // on to its next change.
                _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.ContentSyncForPcFailed,
                    exception.HResult
                );
                _log.Error(
                    $"An unexpected exception occurred during content sync for Pc: {exception:full}"
                );
            }
        }

        /// <summary>
        /// Converts our internal PackageInfo data into a request to feed in Adapter.
        /// </summary>
        private static Google.Play.Gateway.Adapter.Battlestar.V1.Proto.ContentSyncForPcRequest GenerateContentSyncForPcRequest(
            ICollection<PackageInfo> packages
        )
        {
            // string.Join formats each PackageInfo through the record struct's generated ToString,
            // which lists the name and version code.
            _log.Debug(
                $"Identified {packages.Count} installed packages for content sync:",
                $"[{string.Join(", ", packages)}].");
            // DeliveryState uses a collection initializer, so the projected sequence is added to
            // the request's repeated field.
            return new Google.Play.Gateway.Adapter.Battlestar.V1.Proto.ContentSyncForPcRequest
            {
                DeliveryState =
                {
                    packages.Select(p =>
                    {
                        // Every package, including ones selected only because an uninstall session
                        // exists, is sent with DeliveryStatus.Installed.
                        var deliveryState = new Google.Play.Gateway.Adapter.Battlestar.V1.Proto.DeliveryState
                        {
                            PackageName = p.PackageName,
                            DeliveryStatus = Google.Play.Gateway.Adapter.Battlestar.V1.Proto.DeliveryStatus.Installed
                        };
                        // WindowsVersionCode is assigned only when a version is known and
                        // otherwise stays at its default; for example PackageInfo("x", null)
                        // yields a delivery state with just the name and status.
                        if (p.VersionCode.HasValue)
                        {
                            deliveryState.WindowsVersionCode = p.VersionCode.Value;
                        }
                        return deliveryState;
                    })
                }
            };
        }

        /// <summary>
        /// Observes PcGameLibraryState into changes most relevant to content sync and creates tasks
        /// to handle these changes.
        /// </summary>
        private async Task ObserveChangesToPcGameLibraryStateAsync(
            CancellationToken cancellationToken
        )
        {
            var instanceObservable = _instancesModule.ObservableState;
            // The legacy observable is fetched asynchronously before combining, while the other
            // two sources are taken directly.
            var legacyObservable = await _pcGameLibraryStateModule.GetLegacyPcGameLibraryAsync();

            // Combine builds one AccountLibraryData from a value of each source; the library from
            // the module state becomes PmiLibrary and the legacy state becomes LegacyLibrary,
            // following the record's parameter order.
            _combinedObservable = StandardOperators.Combine(
                instanceObservable,
                legacyObservable,
                _pcGameLibraryStateModule.GetPcGameLibraryModuleState(),
                (instancesState, legacyState, newState) =>
                {
                    var foregroundInstanceId = instancesState.ForegroundInstanceId;

                    // Null when the foreground instance or its library cannot be found, which
                    // GetContentSyncData handles with a null-conditional check.
                    var library = GetPcGameLibraryForForegroundAccount(
                        instancesState,
                        newState);

                    return new AccountLibraryData(
                        foregroundInstanceId,
                        library,
                        legacyState);
                });

            // No change is consumed until the stage is visible, although the combined observable
            // is already assigned for the test hook.
            await _stageManager.WaitUntilVisibleAsync(cancellationToken);

            // GetContentSyncData reduces each combined value, and HasContentChanged decides which
            // reduced values reach the loop body.
            await foreach (ContentSyncData current in _combinedObservable
                .AllChangesOfAsync(
                    GetContentSyncData,
                    cancellationToken,
                    new ChangeDetector<ContentSyncData>(HasContentChanged)))
            {
                // TrySetResult has effect only the first time; later values leave the task
                // unchanged.
                _pcGameLibraryObservationStartedSource.TrySetResult(true);

                // Only a legacy status of Updated leads to a sync; other received values, such as
                // one reported because the foreground instance changed while the status is Loaded,
                // pass without a request.
                if (current.LegacyLibraryStatus == PcGameLibraryState.Types.LibraryStatus.Updated)
                {
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.ContentSyncForPcRequestValidated);
                    _log.Info("PcGamesState changed in PcGameLibraryState, performing content sync.");

                    // Awaited inline, so the next change is not processed until this sync
                    // finishes; the account scope is resolved by blocking calls at this point.
                    await PerformContentSyncForPcAsync(
                        GetAuthenticatedAccountScope(current.ForegroundInstanceId),
                        current.Packages);
                }
            }
        }

        /// <summary>
        /// Isolates the fields in an <see cref="AccountLibraryData"/> that are relevant to content sync. For
        /// example,
        /// <see cref="AccountLibraryData.ForegroundInstanceId"/>'s nested <c>accountDetails</c> are not relevant,
        /// but the id is.
        /// </summary>
        private static ContentSyncData GetContentSyncData(AccountLibraryData libraryData)
        {
            // PackageInfo is a record struct with value equality, so a package listed with the
            // same name and version in both libraries is kept once: ("a", 5) from each gives one
            // entry, while ("a", 5) and ("a", 6) give two.
            var packages = new HashSet<PackageInfo>();
            // Packages from a library count only when its status is Updated; any other status
            // contributes none, so the set can be empty.
            if (libraryData.LegacyLibrary.LibraryStatus ==
                PcGameLibraryState.Types.LibraryStatus.Updated)
            {
                var legacyPackages =
                    GetInstalledOrUninstallingPackages(libraryData.LegacyLibrary.PcGames.Values);
                packages.UnionWith(legacyPackages);
            }

            // PmiLibrary is null when no library is associated with the foreground instance; the
            // null-conditional then makes the comparison unequal and skips it.
            if (libraryData.PmiLibrary?.LibraryStatus ==
                PcGameLibraryState.Types.LibraryStatus.Updated)
            {
                var pmiPackages =
                    GetInstalledOrUninstallingPackages(libraryData.PmiLibrary.PcGames.Values);
                packages.UnionWith(pmiPackages);
            }

            // Only the legacy status is carried forward, so the PMI library's status affects the
            // result only through the packages it adds.
            return new ContentSyncData(libraryData.ForegroundInstanceId,
                libraryData.LegacyLibrary.LibraryStatus, packages);
        }

        /// <summary>
        /// Collects pairs of package name and version code for packages that are installed or uninstalling.
        /// </summary>
        private static IEnumerable<PackageInfo> GetInstalledOrUninstallingPackages(IEnumerable<PcGameState> pcGameStates)
        {
            // A state counts if its install completed or an uninstall session is present; the
            // version is null whenever HasVersionCode is false.
            return pcGameStates
                .Where(s => s.IsInstallComplete || s.UninstallSession != null)
                .Select(s => new PackageInfo(s.PackageName, s.HasVersionCode ? s.VersionCode : null));
        }

        private Scoped<IAuthenticatedAccountController> GetAuthenticatedAccountScope(
            InstanceId instanceId
        )
        {
            // Both lookups block on scoped providers: first the instances controller, then the
            // scope of the given instance.
            var instancesController = WhenActive(_instancesModule.Controller);

            var instanceController =
                instancesController.BlockingProvideFrom(c => c.GetInstanceScope(instanceId));

            // When the instance scope is not valid, no account lookup is attempted.
            if (instanceController.IsValid)
            {
                return WhenActive(instanceController)
                    .BlockingProvideFrom(instance => instance.AccountController.GetAuthenticatedScope());
            }

            _log.Warn(
                $"Skipping content sync for PC. No instance detected for {instanceId},",
                "which is required to retrieve an authenticated account."
            );
            // The invalidated scope is what PerformContentSyncForPcAsync checks before calling the
            // gateway, turning this case into a failed event.
            return Scoped<IAuthenticatedAccountController>.Invalidated;
        }

        /// <summary>
        /// Represents the subset of library data relevant to content sync: the installed packages,
        /// library status, and instance ID.
        /// </summary>
        private readonly record struct ContentSyncData(
            InstanceId ForegroundInstanceId,
            PcGameLibraryState.Types.LibraryStatus LegacyLibraryStatus,
            HashSet<PackageInfo> Packages
        );

        /// <summary>
        /// Represents minimal info about an installed package required for content sync.
        /// </summary>
        private readonly record struct PackageInfo(string PackageName, long? VersionCode);

        /// <summary>
        /// Combines data about instances, legacy PC game library, and PMI PC game library into a single
        /// grouping.
        /// </summary>
        private readonly record struct AccountLibraryData(
            InstanceId ForegroundInstanceId,
            PcGameLibraryState PmiLibrary,
            PcGameLibraryState LegacyLibrary
        );

        /// <summary>
        /// A change in instance ID, library state, or installed games will trigger a content sync.
        /// </summary>
        private static bool HasContentChanged(ContentSyncData prev, ContentSyncData curr)
        {
            // When the foreground instance differs, the result rests only on the current legacy
            // status being Loaded; status and package differences are not compared in that case,
            // so a switch while the status is Updated is not reported.
            if (prev.ForegroundInstanceId != curr.ForegroundInstanceId)
            {
                // Only relevant for authenticated users.
                return curr.LegacyLibraryStatus == PcGameLibraryState.Types.LibraryStatus.Loaded;
            }

            // HashSet has reference equality inside the record struct, so SetEquals compares
            // contents instead; the same packages held in a new set count as unchanged.
            return prev.LegacyLibraryStatus != curr.LegacyLibraryStatus ||
                   !prev.Packages.SetEquals(curr.Packages);
        }


        /// <summary>
        /// Returns the PC game library for the current foreground instance, or null if not found.
        /// </summary>
        internal static PcGameLibraryState GetPcGameLibraryForForegroundAccount(
            InstancesModuleState instancesState,
            PcGameLibraryModuleState newState)
        {
            // Each step of the chain must succeed: a non-null foreground id, that id in Instances,
            // a non-null PcGameLibraryId in its associations, and that id in PcGameLibraries.
            if (instancesState.ForegroundInstanceId != null && instancesState.Instances.TryGetValue(
                    instancesState.ForegroundInstanceId, out var instanceState) && instanceState.Associations.PcGameLibraryId != null && newState.PcGameLibraries.TryGetValue(
                    instanceState.Associations.PcGameLibraryId, out var pcGameLibrary))
            {
                return pcGameLibrary;
            }
            // Any missing link returns null rather than throwing.
            return null;
        }

        // used by test
        Task IContentSyncForPcModuleTestInterface.WaitUntilPcGameLibraryObservationStartsAsync() =>
            _pcGameLibraryObservationStartedSource.Task;
        
        /// <summary>
        /// Reads _combinedObservable, which is set only after the loop starts, so await
        /// WaitUntilPcGameLibraryObservationStartsAsync first.
        /// </summary>
        Task IContentSyncForPcModuleTestInterface.WaitUntilIdleAsync() =>
            _combinedObservable.ForTests.WaitUntilIdleAsync();
    }
}
