/*
 * Provides a WPF window for trying toast notifications by hand: it builds and shows a server-type
 * toast from its text boxes, triggers a server notification fetch, requests a test CRM
 * notification, and lists shown notification ids and user notification settings. The Show overload
 * stores the three services before anything reads them, then starts a loop that mirrors the
 * persistent notification state into the two lists. That loop ends when the window closes and
 * cancels the token source the window owns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Google.Play.Games.Observables;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;
using NotificationCategory = Google.Hpe.Shared.V1.NotificationCategory;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Interaction logic for ToastNotificationDebugWindow.xaml
    /// </summary>
    public partial class ToastNotificationDebugWindow : Window
    {
        /// <summary>
        /// Assigned only by the Show overload; the click handlers and the state loop read these.
        /// </summary>
        private IToastNotificationService _toastNotificationService;
        private IToastNotificationStateController _toastNotificationStateController;
        private IServerNotificationModule _serverNotificationModule;

        /// <summary>
        /// Cancelled in OnClosed to stop the state observation loop.
        /// </summary>
        private readonly CancellationTokenSource _closedTokenSource = new CancellationTokenSource();

        public ToastNotificationDebugWindow()
        {
            InitializeComponent();
        }

        public void Show(
            IToastNotificationService toastNotificationService,
            IToastNotificationStateController toastNotificationStateController,
            IServerNotificationModule serverNotificationModule)
        {
            _toastNotificationService = toastNotificationService;
            _toastNotificationStateController = toastNotificationStateController;
            _serverNotificationModule = serverNotificationModule;

            // Started after the fields are set because the loop reads the state controller; it is
            // not awaited, so Show returns while the loop keeps running.
            ObservePersistentToastNotificationStatesAsync();
            Show();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            // Cancelling ends the await foreach in the observation loop before the source is
            // disposed.
            _closedTokenSource.Cancel();
            _closedTokenSource.Dispose();
        }

        private async Task ObservePersistentToastNotificationStatesAsync()
        {
            await foreach (var change in _toastNotificationStateController.ObservableState
                .LatestChangesAsync(_closedTokenSource.Token))
            {
                PersistentToastNotificationState state = change;

                // Only the dictionary keys (the ids) are listed; a null NotificationSettingsState
                // passes null, which empties the settings list.
                RefreshNotificationIdsList(state.ShownNotifications.Keys);
                RefreshSettingsList(state.NotificationSettingsState?.NotificationSettings);
            }
        }

        private void RefreshNotificationIdsList(IEnumerable<string> ids)
            => ShownNotificationIdsList.ItemsSource = ids;

        private void RefreshSettingsList(IEnumerable<UserNotificationSetting> settings)
            => SettingsList.ItemsSource = settings;

        private void ShowToastNotificationClicked(object sender, RoutedEventArgs e)
        {
            // Trims spaces and then surrounding quotes, so a value pasted with quotes still
            // parses; blank input means no image, while text that is not an absolute URI makes the
            // Uri constructor throw.
            var imageValue = ImageTextBox.Text.Trim().Trim('"');
            var url = string.IsNullOrEmpty(imageValue)
                ? null
                : new System.Uri(imageValue);

            // The toast is always of Server type in the GameLibrary category; only the texts and
            // image come from the window.
            var notification = new ToastNotification()
            {
                NotificationType = ToastNotificationType.Server,
                NotificationCategory = NotificationCategory.GameLibrary,
                Title = TitleTextBox.Text,
                Body = BodyTextBox.Text,
                AttributionText = AttributionTextBox.Text,
                ImageUri = url,
                Buttons = []
            };

            // Each button is added only when its text box is non-empty; both use the Dismiss
            // action, primary first.
            if (!string.IsNullOrEmpty(PrimaryButtonTextBox.Text))
            {
                notification.Buttons.Add(new ToastNotificationButton()
                {
                    Action = NotificationActionType.Dismiss,
                    Content = PrimaryButtonTextBox.Text,
                    ActivationButton = ActivationButton.Primary
                });
            }

            if (!string.IsNullOrEmpty(SecondaryButtonTextBox.Text))
            {
                notification.Buttons.Add(new ToastNotificationButton()
                {
                    Action = NotificationActionType.Dismiss,
                    Content = SecondaryButtonTextBox.Text,
                    ActivationButton = ActivationButton.Secondary
                });
            }

            _toastNotificationService.TryShowNotification(notification);
        }

        private void ForceGetNotificationsClicked(object sender, RoutedEventArgs e)
        {
            ForceGetNotificationsAsync();
        }

        private async Task ForceGetNotificationsAsync()
        {
            // ConfigureAwait(true) resumes on the window's dispatcher context after the fetch.
            await _serverNotificationModule.ForceGetNotificationsAsync().ConfigureAwait(true);
        }

        private void TestFetchCrmNotificationsClicked(object sender, RoutedEventArgs e)
        {
            // The campaign id must parse as a long, e.g. "42"; otherwise a warning box is shown
            // and nothing is requested.
            if (!long.TryParse(CrmCampaignIdTextBox.Text, out long campaignId))
            {
                MessageBox.Show("Please enter a valid integer for CRM Campaign ID.", "Invalid Input",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var countryCode = CountryCodeTextBox.Text;
            var languageCode = LanguageCodeTextBox.Text;

            // The codes are only checked for emptiness and are passed on as typed.
            if (string.IsNullOrEmpty(countryCode) || string.IsNullOrEmpty(languageCode))
            {
                MessageBox.Show("Please enter both Country Code and Language Code.", "Input Required",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Call the test async method
            _serverNotificationModule.GetAndShowTestCrmNotificationAsync(campaignId, countryCode, languageCode);
        }

        private void DeleteNotificationIdsClicked(object sender, RoutedEventArgs e)
        {
            // ToList copies the selected ids before the call, so later selection changes do not
            // alter the passed list.
            _toastNotificationStateController.RemoveNotificationsAsShown(
                ShownNotificationIdsList.SelectedItems.Cast<string>().ToList());
        }
    }
}
