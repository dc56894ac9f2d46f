/*
 * Builds the self-audit controller in the background when the module is constructed and opens the
 * self-audit window once it exists. The constructor starts InitCertificationControllerAsync and
 * keeps its task. ShowSelfAuditWindow awaits that task each time, so the window waits for setup
 * and does not open if Controller was never set. Closing the window logs an end event and clears
 * the controller's tracked package combinations.
 */
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.SelfAuditing.View;
using Google.Hpe.Service.SelfAuditing.ViewModel;
using Google.Hpe.Utils;
using Google.Play.Games.Certification.Api;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.SelfAuditing
{
    public sealed class DeveloperSelfAuditModule : Module<Visible, DevEmulator>, IDeveloperSelfAuditModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IRecorderModule _recorderModule;
        private readonly IDevAppMonitorModule _devAppMonitorModule;
        private readonly IDialogService _dialogService;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        /// <summary>
        /// Kept so every window request awaits the same initialization; once it has finished,
        /// awaiting it returns at once.
        /// </summary>
        private readonly Task _controllerCreation;

        public DeveloperSelfAuditModule(IRecorderModule recorderModuleRef,
            IDevAppMonitorModule devAppMonitorModule,
            IDialogService dialogService, IBattlestarEnvironment battlestarEnvironment)
        {
            _recorderModule = Require.NotNull(recorderModuleRef);
            _devAppMonitorModule = Require.NotNull(devAppMonitorModule);
            _dialogService = Require.NotNull(dialogService);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);

            // Runs in the background, so Controller stays null until initialization finishes; the
            // window waits for it, and a failure is logged.
            _controllerCreation = InitCertificationControllerAsync();
        }

        /// <summary>
        /// Exposes API for handling Self-Audits.
        /// </summary>
        public IDeveloperSelfAuditController Controller { get; private set; }

        /// <summary>
        /// Shows the developer game self audit window.
        /// </summary>
        public async void ShowSelfAuditWindow()
        {
            // The window opens once the controller is made, and not at all if making it failed.
            await _controllerCreation;
            if (Controller == null)
            {
                return;
            }

            _log.Debug($"Starting Self Audit Window.");
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(PlayAppServicesSpec.SelfAuditWindowStart, null);

            // The view model receives OnCloseSelfAuditWindow as its close callback, and that
            // callback triggers the end event and the reset below.
            var viewModel = new SelfAuditViewModel(Controller, _dialogService,
                _devAppMonitorModule.ThirdPartyAppsStateObservable.AsStateObservable, _battlestarEnvironment, OnCloseSelfAuditWindow);
            SelfAuditWindow.Show(viewModel);
        }

        private void OnCloseSelfAuditWindow(SelfAuditTestSessionDetails sessionDetails)
        {
            // Log close event and reset internal state.
            var recordDetails = new RecordDetails
            {
                SelfAuditSessionDetails = sessionDetails
            };

            _recorderModule.GlobalRecorderLogger.LogInstantEvent(PlayAppServicesSpec.SelfAuditWindowEnd, recordDetails);
            _log.Debug($"Clearing out previous Self-Audit session knowledge on window close.");
            // Controller is non-null here because the window, and so this callback, exists only
            // after the null check in ShowSelfAuditWindow passed.
            Controller.ClearTrackedGameCombinations();
        }

        /// <summary>
        /// Picks a test config, creates the certification manager, and only then assigns Controller
        /// with the module's global recorder logger.
        /// </summary>
        private async Task InitCertificationControllerAsync()
        {
            CertificationTestConfig config;
            var configs = CertificationManager.ListTestConfigs();
            
            // With several configs the first one is taken; with none, an empty config is built and
            // initialization goes on.
            if (configs.Count > 0)
            {
                config = configs[0];
                _log.Debug($"Using assumed default certification test config.");
            }
            else
            {
                config = new CertificationTestConfig("", "");
                _log.Warn($"Could not find appropriate certification test config. Creating empty config.");
            }
            
            ICertificationManager certificationManager;
            try
            {
                certificationManager = await CertificationManager.CreateInstanceAsync(
                    new CertificationContext(Service.Properties.AdbSettings.Default.AdbExecutable,
                        CertificationClientType.DevSelfAudit, config));
            }
            catch (Exception e)
            {
                // Controller is then never set.
                _log.Error($"Failed to create certification manager: {e:full}");
                return;
            }

            // Controller is assigned only after the manager has been created, so a non-null
            // Controller always has a manager behind it.
            Controller = new DeveloperSelfAuditController(_recorderModule.GlobalRecorderLogger,
                _devAppMonitorModule, _dialogService, certificationManager);
            _log.Debug($"Successfully created certification manager.");
        }
    }
}
