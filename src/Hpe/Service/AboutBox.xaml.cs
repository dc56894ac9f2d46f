using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.SelfUpdate;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using OmahaInteg = Google.Play.Games.OmahaInteg;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Games.WpfUtils.Localization;

namespace Google.Hpe.Service
{
    /// <summary>
    /// Interaction logic for AboutBox.
    /// </summary>
    public partial class AboutBox
    {
        /// <summary>
        /// Factory for creating AboutBox instances.
        /// </summary>
        public class Factory
        {
            private readonly IBssConfigurationProvider _bssConfigurationProvider;
            private readonly IBattlestarEnvironment _battlestarEnvironment;
            private readonly ISelfUpdateModule _selfUpdateModule;
            private readonly IAppSessionModule _appSessionModule;
            private readonly IExitService _exitService;
            private readonly IDialogService _dialogService;

            public Factory(
                IBssConfigurationProvider bssConfigurationProvider,
                IBattlestarEnvironment battlestarEnvironment,
                ISelfUpdateModule selfUpdateModule,
                IAppSessionModule appSessionModule,
                IExitService exitService,
                IDialogService dialogService)
            {
                _bssConfigurationProvider = bssConfigurationProvider;
                _battlestarEnvironment = battlestarEnvironment;
                _selfUpdateModule = selfUpdateModule;
                _appSessionModule = appSessionModule;
                _exitService = exitService;
                _dialogService = dialogService;
            }

            public AboutBox Create(string releaseNotesUrl) => new AboutBox(
                _bssConfigurationProvider, _battlestarEnvironment, _selfUpdateModule, _appSessionModule, _exitService,
                _dialogService,
                releaseNotesUrl);
        }

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly ISelfUpdateModule _selfUpdateModule;
        private readonly IAppSessionModule _appSessionModule;
        private readonly string _releaseNotesUrl;
        private readonly IExitService _exitService;
        private readonly IDialogService _dialogService;

        private readonly CancellationTokenSource _closedTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="bssConfigurationProvider">Supplies IBssConfiguration objects.</param>
        /// <param name="battlestarEnvironment">The BattlestarEnvironment instance.</param>
        /// <param name="selfUpdateModule">The ISelfUpdateModule instance to read SelfUpdateState from, to display
        ///   textual information about the self-update status, if any.</param>
        /// <param name="appSessionModule">The AppSessionModule instance, used to determine whether to warn the
        ///   player of loss of game data if they choose to close the app to update.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <param name="exitService">The exit service for this process.</param>
        /// <param name="releaseNotesUrl">The URL for the release notes; pass null if none are available.</param>
        [AutoFactory]
        private AboutBox(
            [Injected] IBssConfigurationProvider bssConfigurationProvider,
            [Injected] IBattlestarEnvironment battlestarEnvironment,
            [Injected] ISelfUpdateModule selfUpdateModule,
            [Injected] IAppSessionModule appSessionModule,
            [Injected] IExitService exitService,
            [Injected] IDialogService dialogService,
            string releaseNotesUrl)
        {
            // for data-bindings on "Title"
            DataContext = this;
            FlowDirection = Layout.GetFlowDirection();

            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _selfUpdateModule = Require.NotNull(selfUpdateModule);
            _appSessionModule = Require.NotNull(appSessionModule);
            _exitService = Require.NotNull(exitService);
            _dialogService = Require.NotNull(dialogService);
            _releaseNotesUrl = releaseNotesUrl ?? "";

            InitializeComponent();

            _lblVersion.Text = StringResources.AboutBoxVersionText.Replace("{VERSION_CODE}",
                Require.NotNull(bssConfigurationProvider).OmahaChannelDescriptor.GetVersionLabelForDialog(
                    _battlestarEnvironment.Version,
                    _battlestarEnvironment.OmahaChannel));

            Title = _battlestarEnvironment.ApplicationName;
        }

        /// <summary>
        /// The update-available events turned off here are turned back on in OnClose; every path
        /// that closes the window must keep that pairing.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Mute noisy push notifications from PhenotypeFlagsController about whether an update is available
            // for the duration of this dialog.
            _selfUpdateModule.SelfUpdateController.EnableUpdateAvailableEvents = false;

            // A null URL becomes an empty string in the constructor, which fails TryCreate, so the
            // link is hidden whenever no absolute URL was given.
            if (Uri.TryCreate(_releaseNotesUrl, UriKind.Absolute, out Uri uri))
            {
                _lnkReleaseNotes.NavigateUri = uri;
            }
            else
            {
                _lblReleaseNotes.Visibility = Visibility.Hidden;
            }

            // Idle update checks stay paused until the token is cancelled, which happens only when
            // the window closes.
            _selfUpdateModule.SelfUpdateController.PauseIdleUpdateChecks(_closedTokenSource.Token);

            // Begin checking for updates, if we are installed as a self-updating package.
            _selfUpdateModule.SelfUpdateController.CheckForUpdate();

            // Started after CheckForUpdate so the first observed state reflects the check; the
            // task ends when the closed token is cancelled.
            _ = ObserveSelfUpdateStateChangesAsync();
        }

        /// <summary>
        /// Run by the <see cref="Window.Closing"/> event.
        /// </summary>
        private void OnClose(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _closedTokenSource.Cancel();
            _selfUpdateModule.SelfUpdateController.EnableUpdateAvailableEvents = true;
        }

        /// <summary>
        /// Observe changes to the self-update state and update the button text and visibility, accordingly.
        /// </summary>
        /// <returns>A Task which completes when the window is closed.</returns>
        private async Task ObserveSelfUpdateStateChangesAsync()
        {
            // The return value is discarded, so this does not enforce UI-thread access; the loop
            // relies on being started from OnLoad on the UI thread to touch controls after each
            // await.
            Dispatcher.CheckAccess();

            await foreach (var (_, selfUpdateState) in _selfUpdateModule.ObservableSelfUpdateState
                .LatestChangesAsync(_closedTokenSource.Token))
            {
                 _lblSelfUpdateStatus.Text = selfUpdateState.GetStatusText();

                 bool hasBattlestarEnvironment = _battlestarEnvironment.IsInstalledInSxsuMode;
                 bool hasStagedUpdate = !string.IsNullOrEmpty(selfUpdateState.StagedVersion);
                 // Without a side-by-side installation no update action applies, so all three
                 // buttons are collapsed regardless of module state.
                 if (selfUpdateState.ModuleState == ModuleState.Disabled || !hasBattlestarEnvironment)
                 {
                     // Disable all buttons.
                     _btnCheckForUpdate.Visibility = Visibility.Collapsed;
                     _btnDownload.Visibility = Visibility.Collapsed;
                     _btnRelaunch.Visibility = Visibility.Collapsed;
                 }
                 else if (selfUpdateState.ModuleState == ModuleState.Updating ||
                    selfUpdateState.OmahaUpdateStatus == OmahaInteg.OmahaUpdateStatus.UpdateAvailable)
                 {
                     _btnCheckForUpdate.Visibility = Visibility.Collapsed;
                     _btnDownload.Visibility = Visibility.Visible;
                     _btnRelaunch.Visibility = Visibility.Collapsed;
                 }
                 else
                 {
                     // A staged version offers Relaunch only when no download is in progress or
                     // available; otherwise Check for update is offered.
                     if (hasStagedUpdate)
                     {
                         _btnCheckForUpdate.Visibility = Visibility.Collapsed;
                         _btnDownload.Visibility = Visibility.Collapsed;
                         _btnRelaunch.Visibility = Visibility.Visible;
                     }
                     else
                     {
                         _btnCheckForUpdate.Visibility = Visibility.Visible;
                         _btnDownload.Visibility = Visibility.Collapsed;
                         _btnRelaunch.Visibility = Visibility.Collapsed;
                     }
                 }

                 // OK is disabled only while updating, so the player cannot close the dialog
                 // mid-download.
                 _btnOk.IsEnabled = selfUpdateState.ModuleState != ModuleState.Updating;
                 // Any non-idle state disables every action button, so a second check, download or
                 // relaunch cannot start while one is in progress.
                 if (selfUpdateState.ModuleState != ModuleState.Idle)
                 {
                     _btnDownload.IsEnabled = false;
                     _btnRelaunch.IsEnabled = false;
                     _btnCheckForUpdate.IsEnabled = false;
                 }
                 else
                 {
                     bool stagedUpdateAvailable =
                         selfUpdateState.OmahaUpdateStatus == OmahaInteg.OmahaUpdateStatus.UpdateAvailable;

                     _btnDownload.IsEnabled = hasBattlestarEnvironment && stagedUpdateAvailable;
                     _btnRelaunch.IsEnabled = !stagedUpdateAvailable && hasBattlestarEnvironment && hasStagedUpdate;
                     // Visibility and enabled state are set separately; a button can be visible
                     // yet disabled, e.g. Download while the module is not idle.
                     _btnCheckForUpdate.IsEnabled = !stagedUpdateAvailable && (!hasBattlestarEnvironment || !hasStagedUpdate);
                 }
            }
        }

        private void _btnOk_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void _btnCheckForUpdate_Click(object sender, EventArgs e)
        {
            _selfUpdateModule.SelfUpdateController.CheckForUpdate();
        }

        private void _btnDownload_Click(object sender, EventArgs e)
        {
            _selfUpdateModule.SelfUpdateController.StartUpdate();
        }

        private void _btnRelaunch_Click(object sender, EventArgs e)
        {
            // Asked first because the message box is modal; the enabled check below must come
            // after it, since state may change while it is open.
            if (!CheckOkayToExit())
            {
                return;
            }

            if (!_btnRelaunch.IsEnabled)
            {
                // Prevent a race where the button is pressed after the details of the message box are returned
                // (releasing it from occlusion), but before we disable the button after the most-recently observed
                // state has been processed.
                return;
            }

            // The dialog is closed before exiting so its Closing handler cancels observation and
            // restores update-available events.
            Close();
            // A false result means the exit for update could not proceed, which is reported to the
            // player as a corrupt installation.
            if (_exitService.ExitApp(IExitService.ExitType.Update, Play.Games.Metrics.ServiceExitReason.BssUpdateAboutBox))
            {
                return;
            }

            _ = _dialogService.ShowThemedDialogAsync(
                   new DialogModel
                   {
                       Header = StringResources.CorruptInstallationTitle,
                       Body = StringResources.CorruptInstallationText,
                       PrimaryAction = StringResources.GenericYesButtonText
                   },
                   CancellationToken.None);
        }

        /// <summary>
        /// Show a dialog if an AppSessionModule is set, and there is an active session, warning the player of of loss
        /// of game data if they relaunch the app to update. If there is no active session, no warning is fired, and
        /// exiting the app is okay.
        /// </summary>
        /// <returns>"True", if okay to exit. "False", otherwise.</returns>
        private bool CheckOkayToExit()
        {
            // With no app session module or no active session the exit is allowed without asking;
            // otherwise only an explicit Yes allows it.
            return _appSessionModule?.ObservableAppSessionModuleState.GetCurrentState().HasActiveSession() != true ||
                MessageBox.Show(
                    StringResources.CloseGameSessionConfirmationText, _battlestarEnvironment.ApplicationNameWithSuffix,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private void _lnkReleaseNotes_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Any failure to open the browser is logged and otherwise swallowed, so the dialog
                // stays usable.
                Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The other possibility is to just ignore this, since the player mostly has nothing actionable
                // in response, besides [understandably] opening a support ticket.
                _log.Error($"Error in hyperlink navigation [{ex}]; Url={e.Uri}");
            }
        }
    }
}
