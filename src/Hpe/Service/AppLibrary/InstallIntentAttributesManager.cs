/*
 * Keeps a per-package record of install intent attributes (referrer, deep link and the
 * IsPurchasedThroughBattlestar flag) for games that are neither installed nor installing. The
 * record is loaded from the data store at construction and handed to the state persister with the
 * data store's save method. Every read-modify step goes through _mapState.Mutate, whose lambda
 * returns true only on branches that changed the map. Once active, the manager purges expired
 * referrers and deep links, then watches PC game launch events and running Android app sessions,
 * clearing a package's attributes as soon as it runs. Expiry is also checked lazily on each get,
 * using phenotype-controlled TTLs, and is suspended for any package that is installing or
 * installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Google.Play.Games.DataStore;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Manages the attributes saved from install intent for games that are not installed nor installing.
    /// </summary>
    public class InstallIntentAttributesManager : ScopeHosted, IInstallIntentAttributesManager
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IClock _clock;
        private readonly IResolvable<IAppSessionModule> _appSessionModule;
        private readonly IResolvable<IPcGameSessionModule> _pcGameSessionModule;
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;
        private readonly IAsyncObservable<AppLibraryModuleState> _observableAppLibraryModuleState;

        // Map of package name to install intent attributes
        private readonly MutableProtoObservable<InstallIntentAttributesMap> _mapState;

        /// <summary>
        /// Returns false whenever the flags, or their install-intent feature section, are null, so
        /// referrers are neither saved nor returned until loaded flags turn the option on.
        /// </summary>
        private bool IsSavingGameReferrerEnabled() =>
            _phenotypeFlagsController.Flags?.InstallIntentAttributesFeature?.EnableSavingGameReferrer ?? false;

        /// <summary>
        /// When the flags or the feature section are absent, the TTL falls back to 2419200 seconds
        /// (28 days); the value is read on every call, so a flag refresh takes effect at the next
        /// expiry check.
        /// </summary>
        private int GameReferrerTtlSeconds() =>
            _phenotypeFlagsController.Flags?.InstallIntentAttributesFeature?.GameReferrerTtlSeconds ??
            2419200;

        /// <summary>
        /// Read from its own flag with the same 2419200-second fallback as the referrer TTL.
        /// </summary>
        private int DeepLinkTtlSeconds() =>
            _phenotypeFlagsController.Flags?.InstallIntentAttributesFeature?.DeepLinkTtlSeconds ??
            2419200;

        /// <summary>Only for use in tests.</summary>
        internal Task<bool> WaitUntilIdleAsync()
        {
            return _mapState.ForTests.WaitUntilIdleAsync();
        }

        [AutoFactory(FactoryBaseType = typeof(IInstallIntentAttributesManager.IFactory),
            ReturnType = typeof(IInstallIntentAttributesManager))]
        internal InstallIntentAttributesManager(
            [Injected] IClock clock,
            [Injected] IStatePersister statePersister,
            [Injected] IDataStore dataStore,
            [Injected] IResolvable<IAppSessionModule> appSessionModule,
            [Injected] IResolvable<IPcGameSessionModule> pcGameSessionModule,
            IPhenotypeFlagsController phenotypeFlagsController,
            IAsyncObservable<AppLibraryModuleState> observableAppLibraryModuleState)
        {
            _clock = Require.NotNull(clock);
            _appSessionModule = Require.NotNull(appSessionModule);
            _pcGameSessionModule = Require.NotNull(pcGameSessionModule);
            _phenotypeFlagsController = Require.NotNull(phenotypeFlagsController);
            _observableAppLibraryModuleState = Require.NotNull(observableAppLibraryModuleState);

            // The map starts from the state the data store returns; the persister then saves it
            // with dataStore.SaveAsync until the host invalidation token is cancelled.
            _mapState = new MutableProtoObservable<InstallIntentAttributesMap>(dataStore.Load<InstallIntentAttributesMap>());
            statePersister.Run(_mapState, dataStore.SaveAsync, HostInvalidationToken);

            // Cleanup and observation are deferred through WhenActive(), so constructing the
            // manager does no map work itself.
            WhenActive().AsyncCall(RemoveUnnecessaryAttributesAsync);
        }

        /// <summary>
        /// Removes all expired attributes and attributes for games that are installed when the service starts, and
        /// continuously observes running game sessions to remove attributes when a game is launched.
        /// </summary>
        private async Task RemoveUnnecessaryAttributesAsync(CancellationToken cancellationToken)
        {
            // The full expiry purge runs only here, once, before observation starts; after that,
            // expired values are removed only lazily by GetReferrer and GetDeepLink.
            RemoveAllExpiredAttributes();
            await ObserveGameLaunchToRemoveAttributesAsync(cancellationToken);
        }

        /// <summary>
        /// Saves the install intent attributes - referrer, deep link, and IsPurchasedThroughBattlestar for games that
        /// are not installing nor installed.
        /// First check if the feature is enabled and if so, check/save each attribute if it's not null.
        /// </summary>
        public void SaveAttributes(string packageName, string referrer = null, string deepLink = null,
            bool? isPurchasedThroughBattlestar = null)
        {
            // An installed or installing package gets nothing saved, not even the purchase flag;
            // if no library state is available yet, IsInstallingOrInstalled returns false and
            // saving proceeds.
            if (IsInstallingOrInstalled(packageName))
            {
                _log.Info($"{packageName} is installing or already installed. Skip saving the attributes.");
                return;
            }

            var saveReferrer = false;
            // The referrer needs both the feature flag and a non-null value, while the deep link
            // and purchase flag below ignore the flag; e.g. with the flag off, SaveAttributes("p",
            // "r", "d") stores only the deep link.
            if (!IsSavingGameReferrerEnabled())
            {
                _log.Info($"Saving game referrer is not enabled");
            }
            else if (referrer == null)
            {
                _log.Info($"Referrer is null. Skip saving it for {packageName}.");
            }
            else
            {
                saveReferrer = true;
            }

            var saveDeepLink = false;
            if (deepLink == null)
            {
                _log.Info($"Deep link is null. Skip saving it for {packageName}.");
            }
            else
            {
                saveDeepLink = true;
            }

            // Any non-null value counts, so an explicit false is stored and overwrites an earlier
            // true.
            var savePurchasedStatus = isPurchasedThroughBattlestar != null;

            // With nothing to write, the method returns without calling Mutate, leaving the map
            // untouched.
            if (!saveReferrer && !saveDeepLink && !savePurchasedStatus)
            {
                return;
            }

            _mapState.Mutate(map =>
            {
                // An existing entry is reused, so fields not passed in this call keep their
                // earlier values.
                if (!map.Map.ContainsKey(packageName))
                {
                    map.Map.Add(packageName, new InstallIntentAttributes());
                }

                if (saveReferrer)
                {
                    // SavedTime is the start point for the TTL check in CheckExpiredAttribute;
                    // saving again replaces the details object and restarts its TTL.
                    map.Map[packageName].Referrer = new InstallIntentAttributeDetails
                    {
                        Value = referrer,
                        SavedTime = Timestamp.FromDateTime(DateTime.UtcNow)
                    };
                    _log.Info($"Referrer {referrer} saved for {packageName}");
                }

                if (saveDeepLink)
                {
                    map.Map[packageName].DeepLink = new InstallIntentAttributeDetails
                    {
                        Value = deepLink,
                        SavedTime = Timestamp.FromDateTime(DateTime.UtcNow)
                    };
                    _log.Info($"Deep link {deepLink} saved for {packageName}");
                }

                if (savePurchasedStatus)
                {
                    map.Map[packageName].IsPurchasedThroughBattlestar = (bool)isPurchasedThroughBattlestar;
                    _log.Info($"IsPurchasedThroughBattlestar {isPurchasedThroughBattlestar}", $"saved for {packageName}");
                }

                // Always true here, because at least one of the three save flags was set and its
                // field was written.
                return true;
            });
        }

        /// <summary>
        /// Gets the saved referrer for the package name. First checks if the feature is enabled by phenotype flag, and
        /// if so, checks if there exists a referrer. If the referrer's timestamp is expired, removes the
        /// referrer and returns null.
        /// </summary>
        public string GetReferrer(string packageName)
        {
            // With the flag off, a stored referrer is hidden but left in place rather than
            // deleted.
            if (!IsSavingGameReferrerEnabled())
            {
                _log.Info($"Saving game referrer is not enabled");
                return null;
            }

            string referrer = null;
            // A read that can write: Mutate is used so an expired referrer can be cleared in the
            // same step that finds it.
            _mapState.Mutate(map =>
            {
                if (!map.Map.TryGetValue(packageName, out var installIntentAttributes))
                {
                    return false;
                }

                referrer = installIntentAttributes.Referrer?.Value;
                if (referrer == null)
                {
                    return false;
                }

                // Expired means at least GameReferrerTtlSeconds since SavedTime, with the package
                // neither installing nor installed; e.g. with TTL 2419200 and a referrer saved
                // 2419200 s ago, the field is cleared, null is returned and the lambda reports a
                // change.
                if (CheckExpiredAttribute(map.Map[packageName].Referrer, packageName, GameReferrerTtlSeconds()))
                {
                    map.Map[packageName].Referrer = null;
                    _log.Info($"Saved referrer for {packageName} removed after expiration");
                    referrer = null;
                    return true;
                }

                _log.Info($"Saved referrer {referrer} found for {packageName}");

                // An unexpired hit leaves the map unchanged, hence false.
                return false;
            });

            return referrer;
        }

        /// <summary>
        /// Gets the saved deep link for the package name. Passes DeepLink attribute to CheckExpiredAttribute to check
        /// if the DeepLink attribute has expired; if so, the DeepLink attribute is removed from the map and null is returned.
        /// </summary>
        public string GetDeepLink(string packageName)
        {
            // Unlike GetReferrer, there is no feature-flag gate; a stored deep link is returned
            // whenever it is present and unexpired.
            string deepLink = null;
            _mapState.Mutate(map =>
            {
                if (!map.Map.TryGetValue(packageName, out var installIntentAttributes))
                {
                    return false;
                }

                deepLink = installIntentAttributes.DeepLink?.Value;
                if (deepLink == null)
                {
                    return false;
                }

                // Same expiry rule as the referrer but with DeepLinkTtlSeconds; clearing the field
                // leaves the package entry and its other attributes in place.
                if (CheckExpiredAttribute(map.Map[packageName].DeepLink, packageName, DeepLinkTtlSeconds()))
                {
                    map.Map[packageName].DeepLink = null;
                    _log.Info($"Saved deep link for {packageName} removed after expiration");
                    deepLink = null;
                    return true;
                }

                _log.Info($"Saved deep link {deepLink} found for {packageName}");

                return false;
            });

            return deepLink;
        }

        /// <summary>
        /// Removes all expired attributes from the map.
        /// </summary>
        private void RemoveAllExpiredAttributes()
        {
            _mapState.Mutate(map =>
            {
                var modified = false;
                // The loop only sets fields on existing values and never adds or removes keys;
                // entries whose fields all become null stay in the map.
                foreach (var attributes in map.Map)
                {
                    var packageName = attributes.Key;

                    // IsPurchasedThroughBattlestar has no TTL and is never touched by this purge.
                    if (CheckExpiredAttribute(map.Map[packageName].Referrer, packageName, GameReferrerTtlSeconds()))
                    {
                        map.Map[packageName].Referrer = null;
                        _log.Info($"Saved referrer for {packageName} removed after expiration");
                        modified = true;
                    }

                    if (CheckExpiredAttribute(map.Map[packageName].DeepLink, packageName, DeepLinkTtlSeconds()))
                    {
                        map.Map[packageName].DeepLink = null;
                        _log.Info($"Saved deep link for {packageName} removed after expiration");
                        modified = true;
                    }
                }

                return modified;
            });
        }

        /// <summary>
        /// Checks if the attribute is expired. Attributes without a saved timestamp, and attributes of games that are
        /// installing or already installed, are never considered expired.
        /// Returns true if attribute has expired, false otherwise.
        /// </summary>
        private bool CheckExpiredAttribute(InstallIntentAttributeDetails attribute, string packageName, int ttl)
        {
            // Missing details or a missing SavedTime count as not expired, so such attributes are
            // never purged by age.
            var attrTimestamp = attribute?.SavedTime;
            if (attrTimestamp == null)
            {
                return false;
            }

            // Install state takes precedence over age: an installing or installed package keeps
            // its attributes however old they are.
            if (IsInstallingOrInstalled(packageName))
            {
                _log.Info($"{packageName} is installing or already installed. Skip attribute expiration check.");
                return false;
            }

            // Subtracting two protobuf Timestamps gives a Duration whose Seconds is the
            // whole-second part of the elapsed time; e.g. an item 2419199.9 s old yields 2419199
            // and is not yet expired at the default TTL of 2419200.
            return (Timestamp.FromDateTime(_clock.UtcNow.UtcDateTime) - attrTimestamp).Seconds >= ttl;
        }

        private async Task ObserveGameLaunchToRemoveAttributesAsync(CancellationToken cancellationToken)
        {
            // Both observers run concurrently; when the token is cancelled, the
            // OperationCanceledException is logged as info, while any other exception is logged as
            // an error and not rethrown, so observation simply stops.
            try
            {
                // Wait until all tasks are completed or any faults
                await Tasks.WhenAllCompletedOrAnyFaulted(
                    ObservePcGameLaunchToRemoveAttributesAsync(cancellationToken),
                    ObserveAndroidGameLaunchToRemoveAttributesAsync(cancellationToken));
            }
            catch (OperationCanceledException)
            {
                _log.Info($"Done observing app sessions.");
            }
            catch (Exception e)
            {
                _log.Error($"Unexpected exception when observing app sessions: {e:full}");
            }
        }

        private async Task ObservePcGameLaunchToRemoveAttributesAsync(CancellationToken cancellationToken)
        {
            // The module is resolved before subscribing, so launches that happen before resolution
            // completes are not seen.
            var pcGameSessionModule = await ResolveAsync<IPcGameSessionModule, Visible>(_pcGameSessionModule);
            pcGameSessionModule.AppLaunched += OnPcGameAppLaunched;
            try
            {
                // Keeps the subscription alive until cancellation; Task.Delay then throws, and the
                // finally block detaches the handler so it does not outlive the observation.
                await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
            }
            finally
            {
                pcGameSessionModule.AppLaunched -= OnPcGameAppLaunched;
            }
        }

        private async Task ObserveAndroidGameLaunchToRemoveAttributesAsync(CancellationToken cancellationToken)
        {
            var appSessionModule = await ResolveAsync<IAppSessionModule, Visible>(_appSessionModule);

            // The selector reduces each module state to the sorted package names of running
            // sessions, so the same set of running apps yields an equal list whatever order the
            // sessions come in; the first tuple element is ignored.
            await foreach (var (_, runningAppSessionNames) in appSessionModule.ObservableAppSessionModuleState
                               .AllChangesOfAsync(appSessionsModuleState => new RepeatedField<string>
                                   { appSessionsModuleState.AppSessions().Where(x => x.IsRunning()).Select(x => x.PackageName).OrderBy(p => p) }, cancellationToken))
            {
                // An update with no running sessions needs no work; otherwise every running
                // package is passed on, including ones already cleared, which RemoveAttributes
                // skips.
                if (runningAppSessionNames.Count > 0)
                {
                    RemoveAttributes(runningAppSessionNames);
                }
            }
        }

        /// <summary>
        /// Returns true if IsPurchasedThroughBattlestar is true for the package, false otherwise
        /// </summary>
        public bool IsPurchasedThroughBattlestar(string packageName)
        {
            // Reads the current state without Mutate, so it never changes the map; a missing
            // package reports false, and the flag is subject to no TTL or install-state check.
            return _mapState.GetCurrentState().Map.TryGetValue(packageName, out var installIntentAttributes)
                   && installIntentAttributes.IsPurchasedThroughBattlestar;
        }

        /// <summary>
        /// Removes all attributes for list of packages
        /// </summary>
        private void RemoveAttributes(IEnumerable<string> packageNames)
        {
            _mapState.Mutate(map =>
            {
                var modified = false;
                foreach (var packageName in packageNames)
                {
                    // Unknown packages and entries with nothing set are skipped, so modified
                    // becomes true only when at least one entry actually changed.
                    if (!map.Map.TryGetValue(packageName, out var installIntentAttributes))
                    {
                        continue;
                    }

                    if (installIntentAttributes.Referrer == null && installIntentAttributes.DeepLink == null &&
                        !installIntentAttributes.IsPurchasedThroughBattlestar)
                    {
                        continue;
                    }

                    // All three attributes are cleared together, but the entry itself remains in
                    // the map.
                    installIntentAttributes.Referrer = null;
                    installIntentAttributes.DeepLink = null;
                    installIntentAttributes.IsPurchasedThroughBattlestar = false;
                    _log.Info($"Removed saved attributes for {packageName} after game launch");
                    modified = true;
                }

                return modified;
            });
        }

        /// <summary>
        /// Returns true if the install of the package is requested, in progress, or the package is already installed.
        /// </summary>
        private bool IsInstallingOrInstalled(string packageName)
        {
            // With no current app library state yet, the package is treated as neither installing
            // nor installed.
            if (!_observableAppLibraryModuleState.TryGetCurrentState(out var appLibraryModuleState))
            {
                return false;
            }

            return appLibraryModuleState.IsAppInstallRequestedOrInstalling(packageName) ||
                   appLibraryModuleState.IsAppInstalled(packageName);
        }

        private void OnPcGameAppLaunched(object sender, string packageName)
        {
            // A PC launch event carries one package name, which is wrapped in a list so
            // RemoveAttributes can be reused.
            RemoveAttributes(new List<string> { packageName });
        }

        /// <summary>
        /// Holds the injected dependencies; Create adds the per-instance phenotype controller and
        /// library-state observable and passes all seven to the internal constructor, whose null
        /// checks apply to every argument.
        /// </summary>
        public class Factory : IInstallIntentAttributesManager.IFactory
        {
            private readonly IClock _clock;
            private readonly IStatePersister _statePersister;
            private readonly IDataStore _dataStore;
            private readonly IResolvable<IAppSessionModule> _appSessionModule;
            private readonly IResolvable<IPcGameSessionModule> _pcGameSessionModule;

            public Factory(IClock clock, IStatePersister statePersister, IDataStore dataStore,
                IResolvable<IAppSessionModule> appSessionModule,
                IResolvable<IPcGameSessionModule> pcGameSessionModule)
            {
                _clock = clock;
                _statePersister = statePersister;
                _dataStore = dataStore;
                _appSessionModule = appSessionModule;
                _pcGameSessionModule = pcGameSessionModule;
            }

            public IInstallIntentAttributesManager
                Create(IPhenotypeFlagsController phenotypeFlagsController,
                    IAsyncObservable<AppLibraryModuleState> observableAppLibraryModuleState)
            {
                return new InstallIntentAttributesManager(_clock, _statePersister, _dataStore,
                    _appSessionModule, _pcGameSessionModule,
                    phenotypeFlagsController, observableAppLibraryModuleState);
            }
        }
    }
}
