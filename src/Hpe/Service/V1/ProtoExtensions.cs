using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// Conversions of the service's messages and enums to their metrics forms.
    /// </summary>
    public static class ProtoExtensions
    {
        /// <summary>The metrics value for where a game launch came from.</summary>
        public static LaunchGameSourceWrapper.Types.LaunchGameSource ToMetricsLaunchGameSource(
            this LaunchGameSource launchGameSource) => launchGameSource switch
        {
            LaunchGameSource.ClientPreferredAdvancedSettings =>
                LaunchGameSourceWrapper.Types.LaunchGameSource.ClientPreferredAdvancedSettings,
            LaunchGameSource.ClientPreferredAndroidPlaceholderSetting =>
                LaunchGameSourceWrapper.Types.LaunchGameSource.ClientPreferredAndroidPlaceholderSetting,
            LaunchGameSource.ClientPreferredProvidedByCaller =>
                LaunchGameSourceWrapper.Types.LaunchGameSource.ClientPreferredProvidedByCaller,
            LaunchGameSource.ClientTrayIcon => LaunchGameSourceWrapper.Types.LaunchGameSource.ClientTrayIcon,
            LaunchGameSource.InvokedInternally => LaunchGameSourceWrapper.Types.LaunchGameSource.InvokedInternally,
            LaunchGameSource.LaunchSourceUnspecified =>
                LaunchGameSourceWrapper.Types.LaunchGameSource.LaunchSourceUnspecified,
            LaunchGameSource.NotificationCenter => LaunchGameSourceWrapper.Types.LaunchGameSource.NotificationCenter,
            LaunchGameSource.ToastNotification => LaunchGameSourceWrapper.Types.LaunchGameSource.ToastNotification,
            _ => LaunchGameSourceWrapper.Types.LaunchGameSource.Unspecified,
        };

        /// <summary>The name a window mode is recorded under in the game launch metrics.</summary>
        public static string ConvertModeToMetricsWindowMode(WindowState.Types.Mode mode) => mode.ToString();
    }
}
