/*
 * Tracks whether Windows is in light, dark or high-contrast mode, keeps that value in an
 * observable, applies each change to the app's resources through IThemeResources, and records
 * theme events. When the module becomes active, InitializeAsync subscribes to
 * UserPreferenceChanged and runs two loops over the same observable: one applies changes to the
 * resources, the other logs changes to the recorder at a debounced interval. Preference events
 * re-read the system state and commit it to the observable. The subscription is removed once both
 * loops have ended.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Theme.API;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.API;
using Microsoft.Win32;

namespace Google.Hpe.Service.Theme
{
    public class ThemeModule : Scoping.Module<Visible>, IThemeModuleTestInterface, IThemeModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Used when the constructor receives no interval; it is passed as the checking interval
        /// for the logging loop.
        /// </summary>
        private static readonly TimeSpan _defaultLoggingDebounceTimeSpan = TimeSpan.FromSeconds(10);

        private readonly IRecorderLogger _recorderLogger;
        private readonly IRegistryUtils _registryUtils;
        private readonly IThemeResources _themeResources;
        private readonly TimeSpan _loggingDebounceTime;
        private readonly MutableObservable<SystemTheme> _mutableSystemTheme;

        public IAsyncObservable<SystemTheme> ThemeState => _mutableSystemTheme;

        public ThemeModule(
            IRecorderModule recorderModule,
            IRegistryUtils registryUtils,
            IThemeResources themeResources,
            TimeSpan? loggingDebounceTime = null)
        {
            _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
            _registryUtils = Require.NotNull(registryUtils);
            _themeResources = Require.NotNull(themeResources);
            // Unspecified means no theme yet; the loops below rely on it to tell the first theme from later
            // changes.
            _mutableSystemTheme = new MutableObservable<SystemTheme>(SystemTheme.Unspecified);
            _loggingDebounceTime = loggingDebounceTime ?? _defaultLoggingDebounceTimeSpan;

            // InitializeAsync is started through WhenActive, and its token is the one that ends
            // both loops.
            WhenActive()
                .AsyncCall(InitializeAsync);
        }

        /// <summary>
        /// Passes a null sender, which the handler ignores, so callers can simulate a system
        /// preference event.
        /// </summary>
        public void InvokeUserPreferenceChangedEvent(UserPreferenceChangedEventArgs args)
        {
            HandleUserPreferenceChanged(null, args);
        }

        private async Task InitializeAsync(CancellationToken ct)
        {
            // The subscription sits before the try so that the finally block always removes it,
            // whether the loops finish, are cancelled or throw.
            SystemEvents.UserPreferenceChanged += HandleUserPreferenceChanged;
            try
            {
                // WhenAll waits for both loops even if one faults first, so the handler stays
                // attached until both have stopped.
                await Task.WhenAll(
                    LogThemeChangesAsync(ct),
                    ObserveThemeStateChangesAsync(ct));
            }
            finally
            {
                SystemEvents.UserPreferenceChanged -= HandleUserPreferenceChanged;
            }
        }

        private async Task ObserveThemeStateChangesAsync(CancellationToken ct)
        {
            var systemTheme = GetSystemThemeFromSystemState();
            _log.Info($"Initializing with system theme {systemTheme}");
            // Passing Unspecified as the old theme makes ThemeResources swap its base dictionary
            // instead of removing a theme dictionary.
            _themeResources.ChangeTheme(SystemTheme.Unspecified, systemTheme);
            // Commits the detected theme so observers and the metrics stream see a change from the
            // Unspecified start value.
            _mutableSystemTheme.Commit(systemTheme, default, true);

            await foreach (var (oldValue, newValue) in _mutableSystemTheme.AllChangesOfAsync(x => x, ct))
            {
                // Skip the change away from Unspecified: the first theme was already applied directly
                // above, and ChangeTheme from Unspecified swaps the base dictionary, which must happen only once.
                if (oldValue != SystemTheme.Unspecified)
                {
                    _log.Info($"System theme changing from {oldValue} to {newValue}");
                    _themeResources.ChangeTheme(oldValue, newValue);
                }
            }
        }

        private async Task LogThemeChangesAsync(CancellationToken ct)
        {
            // Theme changes that happen within the interval are checked once per interval rather
            // than logged one by one.
            var changesToLog = _mutableSystemTheme.LatestChangesOfAsync(
                x => x,
                ct,
                checkingInterval: _loggingDebounceTime);

            await foreach (var (oldValue, newValue) in changesToLog)
            {
                // The observable starts at Unspecified, so a change from it is the first theme seen and is
                // recorded as initialization rather than a change.
                var eventCode = oldValue == SystemTheme.Unspecified
                    ? BattlestarEventCode.UxtServiceThemeInitialized
                    : BattlestarEventCode.UxtServiceThemeChanged;
                // The descriptor is the numeric value of the new SystemTheme enum member.
                _recorderLogger.LogInstantEventWithDescriptor(eventCode, (long)newValue);
            }
        }

        private void HandleUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs? e)
        {
            // Only General-category events trigger a re-read. A null e gives a null category,
            // which fails the comparison, so nothing happens.
            if (e?.Category == UserPreferenceCategory.General)
            {
                // The same theme can be committed again here; ChangeTheme returns early when the
                // old and new themes are equal.
                _mutableSystemTheme.Commit(GetSystemThemeFromSystemState());
            }
        }

        private SystemTheme GetSystemThemeFromSystemState()
        {
            // High contrast takes precedence over the registry setting, so the light or dark value
            // is ignored while it is on.
            if (_themeResources.IsHighContrastEnabled())
            {
                return SystemTheme.HighContrast;
            }

            // If the value is missing, the default of 1 is used, which gives Light. The value is
            // read from the 64-bit view of HKEY_CURRENT_USER.
            var registryValue =
                _registryUtils.GetRegistryValue(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                    "AppsUseLightTheme",
                    1,
                    RegistryHive.CurrentUser,
                    RegistryView.Registry64);

            // For example, 1 gives Light, and 0 or any negative value gives Dark.
            return registryValue > 0 ? SystemTheme.Light : SystemTheme.Dark;
        }

    }
}
