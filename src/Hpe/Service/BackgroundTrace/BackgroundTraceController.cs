using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.UserSettings;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.BackgroundTrace
{
    /// <summary>
    /// Takes a performance trace when the user reports a problem on a display: traces the host and the
    /// guest for <see cref="TraceDuration"/> and caches the trace, marked saved, for the upload
    /// controller to upload. Nothing is traced while the report button is off, while usage diagnostics
    /// are off (the trace could not be uploaded) or while the tracing module is unavailable.
    /// </summary>
    public class BackgroundTraceController : ScopeHosted, IBackgroundTraceController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>How long a report trace runs.</summary>
        internal static readonly TimeSpan TraceDuration = TimeSpan.FromSeconds(10);

        private readonly IResolvable<ICombinedTracingModule> _combinedTracingModuleResolvable;
        private readonly IBackgroundTraceUploadModule _backgroundTraceUploadModule;
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;
        private readonly IUserSettingsController _userSettingsController;

        [AutoFactory]
        public BackgroundTraceController(
            [Injected] IResolvable<ICombinedTracingModule> combinedTracingModuleResolvable,
            [Injected] IBackgroundTraceUploadModule backgroundTraceUploadModule,
            IPhenotypeFlagsController phenotypeFlagsController,
            IUserSettingsController userSettingsController)
        {
            _combinedTracingModuleResolvable = combinedTracingModuleResolvable;
            _backgroundTraceUploadModule = backgroundTraceUploadModule;
            _phenotypeFlagsController = phenotypeFlagsController;
            _userSettingsController = userSettingsController;
        }

        public async Task TriggerReportPerformanceAnalysisAsync(long hostDisplayId,
            CancellationToken cancellationToken = default)
        {
            if (!_phenotypeFlagsController.Flags.SidebarFeature.EnableReportButton ||
                _userSettingsController.UsageDiagnosticsReportingEnabled == false)
            {
                _log.Info("Report traces are off; not tracing.");
                return;
            }

            if (!Modules.TryResolve<ICombinedTracingModule, EmulatorCompatible>(_combinedTracingModuleResolvable,
                    _combinedTracingModuleResolvable, out ICombinedTracingModule tracingModule))
            {
                _log.Warn("Tracing is unavailable; no report trace taken.");
                return;
            }

            // The cache entry starts unsaved, so a trace that fails below is dropped, not uploaded.
            var traceFilePath = await WhenActive(_backgroundTraceUploadModule.Controller)
                .BlockingReturn(c => c.PrepareTraceFileForCaching(new Dictionary<string, string>
                {
                    ["host_display_id"] = hostDisplayId.ToString(),
                }));
            if (traceFilePath == null || !await tracingModule.StartTracingAsync())
            {
                _log.Warn("Could not start a report trace.");
                return;
            }

            var saved = false;
            try
            {
                await Task.Delay(TraceDuration, cancellationToken);
            }
            finally
            {
                // Tracing is stopped even when the wait is cancelled (the unsaved entry is then dropped).
                saved = await tracingModule.StopTracingAsync(traceFilePath);
            }

            if (saved)
            {
                await WhenActive(_backgroundTraceUploadModule.Controller)
                    .BlockingReturn(c => c.SetTraceSaved(traceFilePath));
            }
        }

        /// <summary>
        /// Holds the injected services so the module can build a controller once the flags and settings
        /// controllers are available.
        /// </summary>
        public class Factory
        {
            private readonly IResolvable<ICombinedTracingModule> _combinedTracingModuleResolvable;
            private readonly IBackgroundTraceUploadModule _backgroundTraceUploadModule;

            public Factory(IResolvable<ICombinedTracingModule> combinedTracingModuleResolvable,
                IBackgroundTraceUploadModule backgroundTraceUploadModule)
            {
                _combinedTracingModuleResolvable = combinedTracingModuleResolvable;
                _backgroundTraceUploadModule = backgroundTraceUploadModule;
            }

            public BackgroundTraceController Create(IPhenotypeFlagsController phenotypeFlagsController,
                IUserSettingsController userSettingsController) =>
                new(_combinedTracingModuleResolvable, _backgroundTraceUploadModule, phenotypeFlagsController,
                    userSettingsController);
        }
    }
}
