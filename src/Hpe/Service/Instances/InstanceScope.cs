/*
 * Keeps one instance alive as a scope. On activation it resolves the account, Android user,
 * app-library id and a PC game library scope through AddGuardiansAsync. While active, it
 * repeatedly fetches profile info through the gateway client, using the account's authenticated
 * scope. Fetched data is merged into the shared InstanceState observable inside a mutation that
 * commits only when something changed, and a new avatar URL triggers a background download into a
 * per-instance image file. Callers read the profile through GetUserProfile and can ask the owner
 * to foreground or remove the instance, and invalidation returns control of the state to its
 * parent.
 */
#nullable enable

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

using static Google.Hpe.Utils.BackgroundOperations;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// A scope for an individual instance owned by an <see cref="InstancesScope"/>.
    ///
    /// When the InstanceScope is created, it has just one child scope, the AccountController for the associated PGC.
    /// An AccountController defines the ability to authenticate the account, but does not itself represent an
    /// authenticated state. While in the Active state, we get an AuthenticatedAccountController from
    /// AccountController.GetAuthenticatedScope() to use make authenticated Gateway requests.
    /// </summary>
    public sealed class InstanceScope : Scope, IInstanceScope
    {
        /// <summary>
        /// Used for warnings about failed profile refreshes and image caching, and for info about
        /// how the game library scope was chosen.
        /// </summary>
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// These three scoped inputs are only resolved in OnActivatingAsync, where their values
        /// land in the matching public properties.
        /// </summary>
        private readonly Scoped<AppLibraryId> _appLibraryIdScope;
        private readonly Scoped<IAccountController> _accountScope;
        private readonly Scoped<IAndroidUserController> _androidUserScope;
        private readonly IDelayer _delayer;
        private readonly IClock _clock;
        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly IPhenotypeModule _phenotypeModule;
        /// <summary>
        /// Shared instance state, edited through Mutate and handed back with ReturnControlToParent
        /// when this scope is invalidated.
        /// </summary>
        private readonly MutableProtoObservable<InstanceState> _instanceState;
        private readonly IIoOperations _ioOperations;
        private readonly IHttpRequestManager _httpRequestManager;
        private readonly InstanceProfileUtils _instanceProfileUtils;
        private readonly IPcGameLibraryModule _pcGameLibraryModule;
        /// <summary>
        /// Receives SetAsForeground requests for this instance.
        /// </summary>
        private readonly IInstanceScope.IOwnerCallbacks _owner;

        public Scope AsScope => this;

        /// <summary>
        /// Built in the constructor through WhenActive(), so the controller is provided only while
        /// this scope is active.
        /// </summary>
        public Scoped<IInstanceController> AsScopedController { get; }

        public string Email { get; }
        public InstanceId InstanceId { get; }

        /// <summary>
        /// These four stay null until OnActivatingAsync assigns them; the null! only silences
        /// nullable warnings and does not guard reads made before activation.
        /// </summary>
        public IAccountController AccountController { get; private set; } = null!;
        public IAndroidUserController AndroidUserController { get; private set; } = null!;
        public AppLibraryId AppLibraryId { get; private set; } = null!;
        /// <summary>
        /// Holds Scoped&lt;IPcGameLibraryController&gt;.Invalidated when no library could be found
        /// or created.
        /// </summary>
        public Scoped<IPcGameLibraryController> PcGameLibraryScope { get; private set; } = null!;

        /// <summary>
        /// Goes through AccountController, so it is null-dereferencing until activation has run.
        /// </summary>
        public IRecorderLogger RecorderLogger => AccountController.RecorderLogger;

        /// <summary>
        /// The constructor is private, so instances come from Factory.Create below, which passes
        /// the injected services in this same order.
        /// </summary>
        [AutoFactory(
            ReturnType = typeof(IInstanceScope),
            FactoryBaseType = typeof(IInstanceScope.IFactory)
        )]
        private InstanceScope(
            [Injected] IGatewayClientModule gatewayClientModule,
            [Injected] IClock clock,
            [Injected] IDelayer delayer,
            [Injected] IPhenotypeModule phenotypeModule,
            [Injected] IIoOperations ioOperations,
            [Injected] IHttpRequestManager httpRequestManager,
            [Injected] InstanceProfileUtils instanceProfileUtils,
            [Injected] IPcGameLibraryModule pcGameLibraryModule,
            IInstanceScope.IOwnerCallbacks owner,
            Scoped<IAccountController> accountScope,
            Scoped<IAndroidUserController> androidUserScope,
            Scoped<AppLibraryId> appLibraryIdScope,
            MutableProtoObservable<InstanceState> instanceState
        ) : base($"Instance[{instanceState.GetCurrentState().InstanceId.AsExplicitString()}]")
        {
            // The base name argument is evaluated before this body and already dereferences
            // instanceState, so a null value fails in that expression rather than here.
            _instanceState = Require.NotNull(instanceState);

            // Initialize the controller from the current State of this InstanceScope.
            InstanceState currentState = instanceState.GetCurrentState();
            // Email and InstanceId are read once from the state at construction; a state lacking
            // either one fails construction here.
            Email = Require.NotNull(currentState.Associations.Email);
            InstanceId = Require.NotNull(currentState.InstanceId);

            _owner = Require.NotNull(owner);
            _accountScope = Require.NotNull(accountScope);
            _androidUserScope = Require.NotNull(androidUserScope);
            _appLibraryIdScope = Require.NotNull(appLibraryIdScope);
            _clock = Require.NotNull(clock);
            _delayer = Require.NotNull(delayer);
            _gatewayClientModule = Require.NotNull(gatewayClientModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _ioOperations = Require.NotNull(ioOperations);
            _httpRequestManager = Require.NotNull(httpRequestManager);
            _instanceProfileUtils = Require.NotNull(instanceProfileUtils);
            _pcGameLibraryModule = Require.NotNull(pcGameLibraryModule);

            // Create this controller scope as long as we're active.
            AsScopedController = WhenActive().JustProvide(
                this as IInstanceController,
                $"InstanceController[{InstanceId.AsExplicitString()}]"
            );
        }

        /// <summary>
        /// The account, Android user and app-library scopes are awaited first, then the library
        /// module controller, because GetPcGameLibraryScope needs that controller together with the
        /// stored PcGameLibraryId and the account scope.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            (AccountController, AndroidUserController, AppLibraryId) =
                await AddGuardiansAsync(_accountScope, _androidUserScope, _appLibraryIdScope);
            IPcGameLibraryModuleController pcGameLibraryModuleController =
                await AddGuardiansAsync(_pcGameLibraryModule.Controller);
            // This may create a new library and write its id into the instance state.
            PcGameLibraryScope = GetPcGameLibraryScope(pcGameLibraryModuleController,
                _instanceState.GetCurrentState().Associations.PcGameLibraryId,
                _accountScope);
            // An invalid scope is not added as a guardian, so activation still completes without a
            // game library.
            if (PcGameLibraryScope.IsValid)
            {
                await AddGuardiansAsync(PcGameLibraryScope);
            }
        }

        /// <summary>
        /// The flags controller and a cancellation token are passed into the refresh loop through
        /// WhenActive(...).AsyncCall.
        /// </summary>
        protected override async Task OnActiveAsync()
        {
            await WhenActive<IPhenotypeFlagsController>(_phenotypeModule.FlagsController)
                .AsyncCall(UpdateProfileInfoAtIntervalsAsync);
        }

        /// <summary>
        /// The loop refreshes, then waits. With an interval of 300, it refreshes, waits until the
        /// clock reads now plus 300 seconds, and repeats. With an interval of 0 or less, it stops
        /// after the first refresh. The flag is re-read on each pass, so a changed interval applies
        /// to the next wait.
        /// </summary>
        private async Task UpdateProfileInfoAtIntervalsAsync(
            IPhenotypeFlagsController phenotypeFlagsController, CancellationToken ct)
        {
            // while-true is fine because this is an async call scope that is within an active InstanceScope.
            while (true)
            {
                // While the scope is active, the filter is false and exceptions propagate out of
                // the loop. Once it is inactive, any exception, such as the delay ending through
                // InvalidationToken, just ends the loop.
                try
                {
                    await UpdateProfileInfoAsync();
                    int profileRefreshIntervalSeconds =
                        phenotypeFlagsController.Flags.MultiAccountFeature.ProfileRefreshIntervalSeconds;
                    if (profileRefreshIntervalSeconds <= 0)
                    {
                        break;
                    }

                    // We need to use the InstanceScope's InvalidationToken instead of the CancellationToken ct because
                    // the PhenotypeFlagsController's lifetime is not tied to this InstanceScope.
                    await _delayer.DelayUntil(_clock.UtcNow +
                                              TimeSpan.FromSeconds(profileRefreshIntervalSeconds), InvalidationToken);
                }
                catch when (!IsActive)
                {
                    break;
                }
            }
        }

        private async Task UpdateProfileInfoAsync()
        {
            // Wait for the next Active AuthenticatedAccount scope. Since we will be invalidated if the AccountController
            // is invalidated, we will not keep waiting once we are invalidated.
            try
            {
                // This waits on InvalidationToken, so the wait ends once this scope is
                // invalidated.
                await AccountController.WaitForNextAuthenticatedScopeAsync(InvalidationToken);

                // WhenActive() expects that the scope is valid. If the AccountController is invalidated between the
                // above WaitForNextAuthenticatedScopeAsync() and the below AccountController.GetAuthenticatedScope()
                // calls, then calling GetAuthenticatedScope() will result in an invalid scope.
                await WhenActive(AccountController.GetAuthenticatedScope())
                    .AsyncCall(async (authenticatedAccountController, cancelToken) =>
                        UpdateProfileInfoState(await
                            _gatewayClientModule.GetProfileInfoAsync(
                                new GetProfileInfoRequest(), authenticatedAccountController, cancelToken),
                            ProfileUpdateSource.GetProfile));
            }
            catch (ScopeInvalidatedException e) when
                (IsActive) // only log this error if the InstanceScope is still active
            {
                // This InstanceScope hasn't been invalidated yet, but its child AuthenticatedAccountController scope
                // failed to be acquired.
                _log.Warn($"PGS profile update failed due to invalid AuthenticatedAccountController: {e}");
            }
        }

        /// <summary>
        /// The merge leaves stored data in place when it is not replaced. Null input changes
        /// nothing, and an empty gamer tag or avatar URL never overwrites a stored value.
        /// </summary>
        public void UpdateProfileInfoState(ProfileInfo? newProfile, ProfileUpdateSource source)
        {
            if (newProfile == null)
            {
                // We couldn't read new info. Move on.
                return;
            }

            using Mutation mutation = _instanceState.Mutate(out InstanceState currentState);
            // Tracks whether any field was modified; the mutation is aborted below when this stays
            // false.
            bool changed = false;
            // Selects the event descriptor below: existing info logs the given source, while
            // freshly created info logs CreateAccount.
            bool wasProfileCreated = (currentState.Associations.PgsPlayerInfo != null);
            PgsPlayerInfo? playerMetadata = currentState.Associations.PgsPlayerInfo;
            if (playerMetadata == null)
            {
                // Creating the empty info counts as a change on its own, so it is committed even
                // when both new profile fields are empty.
                playerMetadata = new PgsPlayerInfo();
                currentState.Associations.PgsPlayerInfo = playerMetadata;
                changed = true;
            }

            // Only try to update a publicly-displayable user name.
            if (newProfile.GamerTag != playerMetadata.GamerTag && !string.IsNullOrEmpty(newProfile.GamerTag))
            {
                playerMetadata.GamerTag = newProfile.GamerTag;
                changed = true;
            }

            if (newProfile.AvatarImageUrl != playerMetadata.AvatarImageUrl &&
                !string.IsNullOrEmpty(newProfile.AvatarImageUrl))
            {
                // Add ties the download to this scope. The forced default means an existing cached
                // file is replaced with the new avatar.
                _ = Add(TryCacheUserProfileImageAsync(newProfile.AvatarImageUrl));
                playerMetadata.AvatarImageUrl = newProfile.AvatarImageUrl;
                changed = true;
            }

            if (!changed)
            {
                // Abort the transaction if no change was made to the InstanceState proto.
                mutation.SetShouldCommit(false);
                return;
            }

            // This is reached only when the mutation will commit, so each logged event matches a
            // stored change.
            RecorderLogger.LogInstantEventWithDescriptor(
                BattlestarEventCode.GetPlayerProfileComplete,
                wasProfileCreated
                    ? (long)source
                    : (long)ProfileUpdateSource.CreateAccount);
        }

        /// <summary>
        /// Calls on an invalidated scope are logged and ignored instead of reaching the owner.
        /// </summary>
        public void SetAsForeground()
        {
            if (IsInvalidated)
            {
                _log.Warn($"{nameof(SetAsForeground)} called on invalidated {Name}");
                return;
            }

            _owner.SetAsForeground(this);
        }

        /// <summary>
        /// Invalidates with InstanceRemovedReason, and OnInvalidated then returns state control to
        /// the parent; repeated calls only log.
        /// </summary>
        public void Remove()
        {
            if (IsInvalidated)
            {
                _log.Warn($"{nameof(Remove)} called on invalidated {Name}");
                return;
            }

            Invalidate<InstanceRemovedReason>();
        }

        /// <summary>
        /// Returns null until profile info has been stored. ImageUrl is the local cache path even
        /// if the file is not written yet; the background call here downloads only when that file
        /// is missing.
        /// </summary>
        public UserProfile? GetUserProfile()
        {
            PgsPlayerInfo? profileData = _instanceState.GetCurrentState().Associations.PgsPlayerInfo;
            if (profileData == null)
            {
                return null;
            }

            _ = Add(TryCacheUserProfileImageAsync(profileData.AvatarImageUrl, forced: false));
            return new UserProfile { ImageUrl = ImageFilePath, Name = profileData.GamerTag, Email = Email };
        }

        /// <summary>
        /// Depends only on the current InstanceId, so every download for this instance targets the
        /// same file and replaces the previous image.
        /// </summary>
        private string ImageFilePath =>
            _instanceProfileUtils.GetProfileImagePath(_instanceState.GetCurrentState().InstanceId);

        /// <summary>
        /// Returns true when the file already exists (unforced) or was written. Every failure is
        /// logged and returns false instead of throwing; only a failed delete of the old file lets
        /// the attempt continue.
        /// </summary>
        private async Task<bool> TryCacheUserProfileImageAsync(
            string url,
            bool forced = true,
            string imageOption = "rp-s96")
        {
            if (string.IsNullOrEmpty(url))
            {
                _log.Warn($"User profile image missing URL");
                return false;
            }

            string filePath = ImageFilePath;
            if (!forced && _ioOperations.FileExists(filePath))
            {
                return true;
            }

            // The cache directory is created on demand; a failure to create it stops the attempt
            // before anything is deleted or downloaded.
            string folderPath = _instanceProfileUtils.ImageCacheDirectory;
            try
            {
                if (!_ioOperations.DirectoryExists(folderPath))
                {
                    _ioOperations.CreateDirectory(folderPath);
                }
            }
            catch (Exception e)
            {
                _log.Warn($"Unable to create profile image cache folder: {e:full}");
                return false;
            }

            // A failed delete is only logged, and the later CreateFile decides whether caching
            // succeeds.
            try
            {
                if (_ioOperations.FileExists(filePath))
                {
                    _ioOperations.DeleteFile(filePath);
                }
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to remove profile image file with same name: {e:full}");
            }

            // The option is appended after "=": with the default, a url "U" becomes "U=rp-s96".
            string urlWithOptions = $"{url}={imageOption}";
            byte[] data;
            try
            {
                // The whole response body is read into memory before the file is opened.
                data = await _httpRequestManager.SendGetAsync(
                    urlWithOptions,
                    response => response.Content.ReadAsByteArrayAsync());
            }
            catch (Exception e)
            {
                _log.Warn($"Unable to download user profile image from {urlWithOptions}: {e:full}");
                return false;
            }

            try
            {
                using Stream fileStream = _ioOperations.CreateFile(filePath);
                // The stream is disposed when the try block exits, whether the write succeeds or
                // throws.
                await fileStream.WriteAsync(data, 0, data.Length);
                return true;
            }
            catch (Exception e)
            {
                _log.Warn($"Unable to cache user profile image at {filePath}: {e:full}");
                return false;
            }
        }

        /// <summary>
        /// Looks up the library for the stored id and uses it if that scope is valid. Otherwise,
        /// and when no id is stored, it creates a new one for the account. A null id from creation
        /// yields the Invalidated scope and leaves the state untouched.
        /// </summary>
        private Scoped<IPcGameLibraryController> GetPcGameLibraryScope(
            IPcGameLibraryModuleController controller, PcGameLibraryId? pcGameLibraryId,
            Scoped<IAccountController> accountScope)
        {
            if (pcGameLibraryId != null)
            {
                _log.Info($"Getting PcGameLibrary for {pcGameLibraryId}");
                Scoped<IPcGameLibraryController> scopedPcGameLibrary = controller.GetPcGameLibrary(pcGameLibraryId);
                if (scopedPcGameLibrary.IsValid)
                {
                    return scopedPcGameLibrary;
                }

                _log.Info($"no existing PcGameLibrary; creating new");
            }
            else
            {
                _log.Info($"creating new PcGameLibrary since there is no associated PcGameLibraryId");
            }

            (PcGameLibraryId id, Scoped<IPcGameLibraryController> scoped) =
                controller.CreateNewPcGameLibrary(accountScope);
            if (id == null)
            {
                return Scoped<IPcGameLibraryController>.Invalidated;
            }

            // Stores the new id so later activations find this library. The mutation is disposed
            // at the end of the block and, unlike UpdateProfileInfoState, does not call
            // SetShouldCommit(false).
            using (Mutation mutation = _instanceState.Mutate(out InstanceState currentState))
            {
                currentState.Associations.PcGameLibraryId = id;
            }

            return scoped;
        }

        /// <summary>
        /// Returns control of the shared state observable to its parent once this scope is
        /// invalidated.
        /// </summary>
        protected override void OnInvalidated() => _instanceState.ReturnControlToParent();

        /// <summary>
        /// Holds the shared services once and pairs them with per-instance arguments in Create.
        /// </summary>
        public class Factory : IInstanceScope.IFactory
        {
            private readonly IGatewayClientModule _gatewayClientModule;
            private readonly IClock _clock;
            private readonly IDelayer _delayer;
            private readonly IPhenotypeModule _phenotypeModule;
            private readonly IIoOperations _ioOperations;
            private readonly IHttpRequestManager _httpRequestManager;
            private readonly InstanceProfileUtils _instanceProfileUtils;
            private readonly IPcGameLibraryModule _pcGameLibraryModule;

            public Factory(
                IGatewayClientModule gatewayClientModule,
                IClock clock,
                IDelayer delayer,
                IPhenotypeModule phenotypeModule,
                IIoOperations ioOperations,
                IHttpRequestManager httpRequestManager,
                InstanceProfileUtils instanceProfileUtils,
                IPcGameLibraryModule pcGameLibraryModule)
            {
                _gatewayClientModule = gatewayClientModule;
                _clock = clock;
                _delayer = delayer;
                _phenotypeModule = phenotypeModule;
                _ioOperations = ioOperations;
                _httpRequestManager = httpRequestManager;
                _instanceProfileUtils = instanceProfileUtils;
                _pcGameLibraryModule = pcGameLibraryModule;
            }

            /// <summary>
            /// Each call builds a new scope from the given owner, scopes and state; nothing is
            /// cached between calls.
            /// </summary>
            public IInstanceScope Create(
                IInstanceScope.IOwnerCallbacks owner,
                Scoped<IAccountController> accountScope,
                Scoped<IAndroidUserController> androidUserScope,
                Scoped<AppLibraryId> appLibraryIdScope,
                MutableProtoObservable<InstanceState> instanceState) => new InstanceScope(
                _gatewayClientModule,
                _clock,
                _delayer,
                _phenotypeModule,
                _ioOperations,
                _httpRequestManager,
                _instanceProfileUtils,
                _pcGameLibraryModule,
                owner,
                accountScope,
                androidUserScope,
                appLibraryIdScope,
                instanceState);
        }
    }
}
