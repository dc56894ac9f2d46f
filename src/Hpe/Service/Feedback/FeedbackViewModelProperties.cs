/*
 * Supplies the feedback UI's settings: a window title and Windows version from the environment,
 * numeric limits from the feedback feature flags, fixed metric event codes and a feedback source
 * set at construction. The constructor is private, so instances come from the nested Factory. The
 * factory holds the environment and a settable FeedbackSource, and its one-argument Create copies
 * the current FeedbackSource into each new instance. Flag-backed limits are read from the
 * controller's Flags on every access rather than cached, and are returned without range checks, so
 * zero or negative flag values reach callers unchanged.
 */
using Google.Hpe.Utils;
using Google.Play.Games.Feedback;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Feedback
{
    /// <summary>
    /// Phenotype-based implementation of <see cref="IFeedbackViewModelProperties"/>.
    /// </summary>
    public class FeedbackViewModelProperties : IFeedbackViewModelProperties
    {
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;
        private readonly IBattlestarEnvironment _battlestarEnvironment;

        /// <summary>
        /// The nested Factory follows the same split: it supplies the environment itself and takes
        /// the flags controller and the source from the caller.
        /// </summary>
        [AutoFactory]
        private FeedbackViewModelProperties(
            IPhenotypeFlagsController phenotypeFlagsController,
            [Injected] IBattlestarEnvironment battlestarEnvironment,
            FeedbackSource feedbackSource)
        {
            _phenotypeFlagsController = Require.NotNull(phenotypeFlagsController, nameof(phenotypeFlagsController));
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment, nameof(battlestarEnvironment));
            // Stored in a get-only property, so an instance keeps the source it was created with.
            FeedbackSource = feedbackSource;
        }

        /// Implementation of <see cref="IFeedbackViewModelPropertiesFactory"/> for incorporation
        /// into the service provider framework.
        /// <seealso cref="IDevFeedbackModuleProvider" />
        /// <seealso cref="IProdFeedbackModuleProvider" />
        public class Factory : IFeedbackViewModelPropertiesFactory
        {
            /// <summary>
            /// Shared by every instance this factory creates; it is not checked here but reaches
            /// the instance constructor's Require.NotNull on each Create.
            /// </summary>
            private readonly IBattlestarEnvironment _battlestarEnvironment;

            /// <summary>
            /// Uses FeedbackSource as it is at call time; changing it later affects only instances
            /// created afterwards.
            /// </summary>
            public IFeedbackViewModelProperties Create(IPhenotypeFlagsController phenotypeFlagsController) =>
                Create(phenotypeFlagsController, FeedbackSource);

            /// <summary>
            /// Set after construction by the module provider factory methods in
            /// ServiceProviderFactories, Gpgs for dev and StaticPage for prod; it holds the enum's
            /// default until then.
            /// </summary>
            public FeedbackSource FeedbackSource { get; set; }

            public Factory(IBattlestarEnvironment battlestarEnvironment)
            {
                _battlestarEnvironment = battlestarEnvironment;
            }

            /// <summary>
            /// Overload returning the concrete type, with an explicit source that bypasses the
            /// FeedbackSource property.
            /// </summary>
            public FeedbackViewModelProperties Create(
                IPhenotypeFlagsController phenotypeFlagsController, FeedbackSource feedbackSource)
            {
                return new FeedbackViewModelProperties(phenotypeFlagsController, _battlestarEnvironment,
                    feedbackSource);
            }
        }

        /// <summary>
        /// Converted to text on every read, so each access reflects the environment's current
        /// value.
        /// </summary>
        public string WindowsOsVersion => _battlestarEnvironment.WindowsVersion.ToString();

        public string WindowTitle => _battlestarEnvironment.ApplicationNameWithSuffix;

        public FeedbackSource FeedbackSource { get; }

        /// <summary>
        /// See <see cref="IFeedbackViewModelProperties.SystemInfoCollectionTimeoutMs"/>.
        /// </summary>
        public long SystemInfoCollectionTimeoutMs
            => _phenotypeFlagsController.Flags.FeedbackFeature.SystemInfoCollectionTimeoutMs;

        /// <summary>
        /// See <see cref="IFeedbackViewModelProperties.LogfileAgeThresholdHours"/>.
        /// </summary>
        public long LogfileAgeThresholdHours =>
            _phenotypeFlagsController.Flags.FeedbackFeature.LogfileAgeThresholdHours;

        /// <summary>
        /// See <see cref="IFeedbackViewModelProperties.InstallerLogfileAgeThresholdHours"/>.
        /// </summary>
        public long InstallerLogfileAgeThresholdHours =>
            _phenotypeFlagsController.Flags.FeedbackFeature.InstallerLogfileAgeThresholdHours;

        /// <summary>
        /// See <see cref="IFeedbackViewModelProperties.ReportSizeThresholdBytes"/>.
        /// </summary>
        public long ReportSizeThresholdBytes =>
            _phenotypeFlagsController.Flags.FeedbackFeature.ReportSizeThresholdBytes;

        /// <summary>
        /// See <see cref="IFeedbackViewModelProperties.LogsCollectionTimeoutEventCode"/>.
        /// </summary>
        public BattlestarEventCode LogsCollectionTimeoutEventCode => BattlestarEventCode.DESKTOP_LOGS_COLLECTION_TIMEOUT;

        /// <summary>
        /// See <see cref="IFeedbackViewModelProperties.FeedbackSubmittedEventCode"/>.
        /// </summary>
        public BattlestarEventCode FeedbackSubmittedEventCode => BattlestarEventCode.DESKTOP_FEEDBACK_SUBMITTED;

        /// <summary>
        /// See <see cref="IFeedbackViewModelProperties.FeedbackBackupLogsSkippedSizeLimitReachedEventCode"/>.
        /// </summary>
        public BattlestarEventCode FeedbackBackupLogsSkippedSizeLimitReachedEventCode =>
            BattlestarEventCode.DESKTOP_FEEDBACK_BACKUP_LOGS_COLLECTION_SKIPPED;
    }
}
