/*
 * Stands in for the self-audit module where the flow is unavailable: it exposes a null controller
 * and only logs an error when asked to show the window.
 */
using Google.Hpe.Scoping;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.SelfAuditing
{
    public sealed class NoOpSelfAuditModule : Module<TopLevelScope>, IDeveloperSelfAuditModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public IDeveloperSelfAuditController Controller => null;

        public void ShowSelfAuditWindow()
        {
            _log.Error($"Self-Audit flow cannot start from no-op module; only available in Developer Edition.");
        }
    }
}
