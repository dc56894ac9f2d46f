/*
 * Turns each change in persisted accounts state into a fingerprint (a SHA-256 hex hash of the
 * sorted non-empty identity ids, plus their count) and logs it as a metric event when the
 * accounts-sync flag is on. One loop pushes fingerprints from the observable into a queue, and a
 * second loop drains that queue. If no update arrives within 24 hours, the second loop logs the
 * last fingerprint again. Activation must run first to set the flags controller and logger; the
 * active phase runs both loops together, and invalidation disposes the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Utils.AutoFactory;
using Text = System.Text;

namespace Google.Hpe.Service.Accounts.Identity
{
    public class IdentityFingerprintObserver : Scope, IIdentityFingerprintObserverTestInterface, IIdentityFingerprintObserver
    {
        private readonly IRecorderModule _recorderModule;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IAsyncObservable<PersistedAccountsState> _accountsStateObservable;
        private readonly IClock _clock;
        private readonly IDelayer _delayer;
        private readonly IAccountsDetailsProvider _accountsDetailsProvider;
        /// <summary>
        /// This and _recorderLogger are set in OnActivatingAsync, not in the constructor, so
        /// DoLogFingerprint relies on activation having run first.
        /// </summary>
        private IPhenotypeFlagsController _phenotypeFlagsController;
        private IRecorderLogger _recorderLogger;
        /// <summary>
        /// Hands fingerprints from ObserveAccountsStateAsync to LogFingerprintAsync, so producing
        /// them is separate from logging them and checking the flag.
        /// </summary>
        private readonly AwaitableConcurrentQueue<FingerprintAndAccountsCount> _fingerprintUpdates = new AwaitableConcurrentQueue<FingerprintAndAccountsCount>();
        /// <summary>
        /// How long LogFingerprintAsync waits for a new update before it logs the previous
        /// fingerprint again.
        /// </summary>
        public static readonly TimeSpan LongRunningFingerprintTimespan = TimeSpan.FromHours(24.0);

        public Scope AsScope()
        {
            return this;
        }

        [AutoFactory]
        internal IdentityFingerprintObserver([Injected] IRecorderModule recorderModule, [Injected] IPhenotypeModule phenotypeModule, [Injected] IClock clock, [Injected] IDelayer delayer, [Injected] IAccountsDetailsProvider accountsDetailsProvider, IAsyncObservable<PersistedAccountsState> accountsStateObservable)
            : base(null)
        {
            this._recorderModule = Require.NotNull(recorderModule, null);
            this._phenotypeModule = Require.NotNull(phenotypeModule, null);
            this._clock = Require.NotNull(clock, null);
            this._delayer = Require.NotNull(delayer, null);
            this._accountsStateObservable = Require.NotNull(accountsStateObservable, null);
            this._accountsDetailsProvider = Require.NotNull(accountsDetailsProvider, null);
        }

        protected override async Task OnActivatingAsync()
        {
            this._phenotypeFlagsController = await this.AddGuardiansAsync<IPhenotypeFlagsController>(this._phenotypeModule.FlagsController);
            this._recorderLogger = this._recorderModule.GlobalRecorderLogger;
        }

        protected override Task OnActiveAsync()
        {
            // Runs the producer and the consumer together; the returned task completes only after
            // both have ended.
            return Task.WhenAll(this.ObserveAccountsStateAsync(), this.LogFingerprintAsync());
        }

        protected override void OnInvalidated()
        {
            this._fingerprintUpdates.Dispose();
        }

        private async Task LogFingerprintAsync()
        {
            // The default value (null fingerprint, zero count) is a sentinel:
            // FingerprintFromAccounts always returns a non-null hash, so a real update never
            // equals it.
            FingerprintAndAccountsCount lastFingerprint = new FingerprintAndAccountsCount();
            while (this.IsValid)
            {
                FingerprintAndAccountsCount fingerprintAndAccountsCount = await this.WaitForNextFingerprintAsync();
                // A non-default value is a new update; a default one means the 24-hour wait
                // expired, and then the last fingerprint is logged again, but only if one has been
                // seen. For example, one update at hour 0 and none after are logged at hours 0,
                // 24, 48 and so on.
                if (fingerprintAndAccountsCount != new FingerprintAndAccountsCount())
                {
                    this.DoLogFingerprint(fingerprintAndAccountsCount);
                    // Kept even when DoLogFingerprint skips logging because the flag is off, so a
                    // later repeat uses the newest value.
                    lastFingerprint = fingerprintAndAccountsCount;
                }
                else if (lastFingerprint != new FingerprintAndAccountsCount())
                    this.DoLogFingerprint(lastFingerprint);
            }
        }

        /// <summary>
        /// Polls every 10 ms until the queue is empty; empty means every update has been dequeued,
        /// which can be just before the last one is logged.
        /// </summary>
        async Task IIdentityFingerprintObserverTestInterface.ProcessAllPendingFingerprintUpdatesAsync(CancellationToken cancellationToken)
        {
            while (this._fingerprintUpdates.Count > 0)
                await Task.Delay(TimeSpan.FromMilliseconds(10.0), cancellationToken);
        }

        private async Task ObserveAccountsStateAsync()
        {
            Func<PersistedAccountsState, FingerprintAndAccountsCount> selector = accountsState => IdentityFingerprintObserver.FingerprintFromAccounts(accountsState.Accounts.Values);
            // InvalidationToken is passed so that invalidation can end this enumeration.
            await foreach (FingerprintAndAccountsCount fingerprint in this._accountsStateObservable.AllChangesOfAsync(selector, this.InvalidationToken))
                this._fingerprintUpdates.Enqueue(fingerprint);
        }

        /// <summary>
        /// Races the next queued fingerprint against a 24-hour timer counted from now; both are
        /// tied to one linked token source, so the loser can be cancelled and invalidation stops
        /// both.
        /// </summary>
        private async Task<FingerprintAndAccountsCount> WaitForNextFingerprintAsync()
        {
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(this.InvalidationToken))
            {
                Task longRunningFingerprintTask = this._delayer.DelayUntil(this._clock.UtcNow + IdentityFingerprintObserver.LongRunningFingerprintTimespan, cts.Token);
                ValueTask<FingerprintAndAccountsCount> nextFingerprintUpdateTask = this._fingerprintUpdates.DequeueAsync(cts.Token);
                // An item that is already available is returned at once, before awaiting anything.
                if (nextFingerprintUpdateTask.IsCompleted)
                    return await nextFingerprintUpdateTask;
                await Task.WhenAny(longRunningFingerprintTask, nextFingerprintUpdateTask.AsTask());
                // Cancels whichever wait lost so that neither outlives this call; a dequeue that
                // has already finished keeps its item.
                cts.Cancel();
                try
                {
                    return await nextFingerprintUpdateTask;
                }
                catch (OperationCanceledException) when (this.IsValid)
                {
                    return new FingerprintAndAccountsCount();
                }
            }
        }

        private void DoLogFingerprint(FingerprintAndAccountsCount fingerprintAndAccountsCount)
        {
            // Read on every call, so a flag change affects the next log without restarting the
            // observer.
            bool enableAccountsSync = this._phenotypeFlagsController.Flags.GoogleDesktopServicesFeature.EnableAccountsSync;
            if (!enableAccountsSync)
                return;
            // The account count is the metric value, and the fingerprint goes in the identity
            // details merged into the account record details.
            this._recorderLogger.LogInstantEventWithMetric((BattlestarEventCode)30275, fingerprintAndAccountsCount.AccountsCount, this._accountsDetailsProvider.GetRecordDetailsWithAccountsDetails(new RecordDetails()
            {
                BssIdentityDetails = new BssIdentityDetails()
                {
                    Fingerprint = fingerprintAndAccountsCount.Fingerprint
                }
            }));
        }

        private static FingerprintAndAccountsCount FingerprintFromAccounts(IEnumerable<PersistedAccountsState.Types.EncryptedAccount> accountsList)
        {
            // Drops accounts without an identity id and sorts the rest, so account order doesn't
            // change the hash, and duplicate ids are counted twice. For example, ids "b", "a" and
            // an empty one give the string "a,b" and a count of 2; no accounts give the hash of an
            // empty string with a count of 0.
            List<string> list = accountsList.Where(account => !string.IsNullOrEmpty(account.IdentityId?.Id)).OrderBy(account => account.IdentityId.Id).Select(account => account.IdentityId.Id).ToList();
            byte[] bytes = Text.Encoding.UTF8.GetBytes(string.Join(",", list));
            using (SHA256 sha256 = SHA256.Create())
                return new FingerprintAndAccountsCount(BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(), list.Count);
        }

        /// <summary>
        /// A pair of values compared on both members; its default value is the sentinel
        /// LogFingerprintAsync uses for an expired wait.
        /// </summary>
        private struct FingerprintAndAccountsCount : IEquatable<FingerprintAndAccountsCount>
        {
            public FingerprintAndAccountsCount(string Fingerprint, int AccountsCount)
            {
                this.Fingerprint = Fingerprint;
                this.AccountsCount = AccountsCount;
            }

            public string Fingerprint { get; set; }

            public int AccountsCount { get; set; }

            public override string ToString()
            {
                Text.StringBuilder stringBuilder = new Text.StringBuilder();
                stringBuilder.Append("FingerprintAndAccountsCount");
                stringBuilder.Append(" { ");
                if (this.PrintMembers(stringBuilder))
                    stringBuilder.Append(' ');
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }

            private bool PrintMembers(Text.StringBuilder builder)
            {
                builder.Append("Fingerprint = ");
                builder.Append(this.Fingerprint);
                builder.Append(", AccountsCount = ");
                builder.Append(this.AccountsCount.ToString());
                return true;
            }

            public static bool operator !=(FingerprintAndAccountsCount left, FingerprintAndAccountsCount right)
            {
                return !(left == right);
            }

            public static bool operator ==(FingerprintAndAccountsCount left, FingerprintAndAccountsCount right)
            {
                return left.Equals(right);
            }

            public override int GetHashCode()
            {
                // Combines the hashes of both members, so values that are equal under Equals hash
                // alike; a null Fingerprint hashes without throwing.
                return EqualityComparer<string>.Default.GetHashCode(this.Fingerprint) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.AccountsCount);
            }

            public override bool Equals(object obj)
            {
                if (!(obj is FingerprintAndAccountsCount))
                    return false;
                return this.Equals((FingerprintAndAccountsCount)obj);
            }

            public bool Equals(FingerprintAndAccountsCount other)
            {
                return EqualityComparer<string>.Default.Equals(this.Fingerprint, other.Fingerprint) && EqualityComparer<int>.Default.Equals(this.AccountsCount, other.AccountsCount);
            }

            public void Deconstruct(out string Fingerprint, out int AccountsCount)
            {
                Fingerprint = this.Fingerprint;
                AccountsCount = this.AccountsCount;
            }
        }

        /// <summary>
        /// Holds the injected dependencies, while the caller gives each instance its accounts
        /// observable; null checks happen in the observer's constructor, not here.
        /// </summary>
        public class Factory
        {
            private readonly IRecorderModule _recorderModule;
            private readonly IPhenotypeModule _phenotypeModule;
            private readonly IClock _clock;
            private readonly IDelayer _delayer;
            private readonly IAccountsDetailsProvider _accountsDetailsProvider;

            public Factory(IRecorderModule recorderModule, IPhenotypeModule phenotypeModule, IClock clock, IDelayer delayer, IAccountsDetailsProvider accountsDetailsProvider)
            {
                this._recorderModule = recorderModule;
                this._phenotypeModule = phenotypeModule;
                this._clock = clock;
                this._delayer = delayer;
                this._accountsDetailsProvider = accountsDetailsProvider;
            }

            public IdentityFingerprintObserver Create(IAsyncObservable<PersistedAccountsState> accountsStateObservable)
            {
                return new IdentityFingerprintObserver(this._recorderModule, this._phenotypeModule, this._clock, this._delayer, this._accountsDetailsProvider, accountsStateObservable);
            }
        }
    }
}
