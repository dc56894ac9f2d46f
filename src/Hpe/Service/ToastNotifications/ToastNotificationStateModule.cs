/*
 * Keeps the persisted toast notification state and offers changes to it: shown notifications,
 * fetch attempts and per-category user settings. When the module becomes active, it first loads
 * the stored state through the persister and adds any missing setting categories. Only then does
 * it provide itself as the controller, and only after that does it start watching accounts. All
 * changes go through the shared _state observable, which stays null until loading finishes, so
 * public methods called earlier would fail. When the last account is removed, the settings are
 * reset to the defaults, in which every category is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.ToastNotifications;

/// <summary>
///     Scoping module that provides access to the toast notification state.
/// </summary>
public class ToastNotificationStateModule :
    Module<Runnable, GooglePlayGames>, IToastNotificationStateModuleTestInterface, IToastNotificationStateModule,
    IToastNotificationStateController
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// These defaults serve two purposes: they fill in categories that stored settings lack, and
    /// they rebuild the settings after the last account is removed. Every listed category starts as
    /// Enabled.
    /// </summary>
    private readonly Dictionary<NotificationCategory, NotificationSettingState> _defaultNotificationSettings = new()
        { { NotificationCategory.Updates, NotificationSettingState.Enabled }, { NotificationCategory.Announcements, NotificationSettingState.Enabled }, { NotificationCategory.Features, NotificationSettingState.Enabled }, { NotificationCategory.GooglePlayGames, NotificationSettingState.Enabled }, { NotificationCategory.Unspecified, NotificationSettingState.Enabled } };

    private readonly IAccountsModule _accountsModule;
    private readonly IClock _clock;
    private readonly IDataStore _dataStore;
    private readonly IStatePersister _statePersister;
    private MutableProtoObservable<PersistentToastNotificationState> _state;

    public ToastNotificationStateModule(
        IDataStore dataStore,
        IClock clock,
        IAccountsModule accountsModule,
        IStatePersister statePersister)
    {
        _dataStore = Require.NotNull(dataStore);
        _clock = Require.NotNull(clock);
        _accountsModule = Require.NotNull(accountsModule);
        _statePersister = Require.NotNull(statePersister);

        // After delays providing the controller until state has loaded and default categories have
        // been added.
        Controller =
            WhenActive()
                .After(InitializeModuleStateAsync)
                .JustProvide<IToastNotificationStateController>(this);
        // This is gated on Controller, so the account watcher never runs before _state exists.
        WhenActive(Controller)
            .AsyncCall(ObserveAccountChanges);
    }

    public Scoped<IToastNotificationStateController> Controller { get; }

    private async Task InitializeModuleStateAsync(CancellationToken ct)
    {
        _state = MutableProtoObservable<PersistentToastNotificationState>.Create(out var value);
        // The load must finish before InitializeNotificationSettings runs, so that the defaults
        // are added to the loaded state rather than replaced by it.
        await _statePersister.LoadValueInto(_state, log => new PersistentToastNotificationState(log), ct: ct);
        InitializeNotificationSettings();
    }

    public IStateObservable<PersistentToastNotificationState> ObservableState =>
        _state.AsStateObservable;

    public void MarkNotificationAsShown(string notificationId)
    {
        _state.Mutate(
            state =>
            {
                // Assigning through the indexer overwrites, so marking the same id twice leaves a
                // single entry.
                state.ShownNotifications[notificationId] =
                    new ShownServerNotification { Id = notificationId };
                return true;
            });
    }

    public void SaveGetNotificationsAttempt()
    {
        _state.Mutate(state =>
        {
            // Replaces the previous attempt with the current time, as Unix milliseconds taken from
            // the injected clock.
            state.LastGetNotificationsAttempt = new GetNotificationAttempt
            {
                TimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds()
            };
            return true;
        });
    }

    public void RemoveNotificationsAsShown(IEnumerable<string> ids)
    {
        _state.Mutate(
            state =>
            {
                foreach (var id in ids)
                {
                    // Remove returns false for ids that are not present, and that result is
                    // discarded, so unknown ids are ignored.
                    _ = state.ShownNotifications.Remove(id);
                }

                return true;
            });
    }

    public void ChangeNotificationSettings(IEnumerable<UserNotificationSetting> newSettings)
    {
        // ToDictionary throws if the input repeats a category, and it does so before any change is
        // made to the state.
        var newSettingsMap = newSettings.ToDictionary(setting => setting.Category);
        _state.Mutate(
            state =>
            {
                // Only categories already in the stored settings are updated, and new settings for
                // absent categories are ignored. For example, an input of {Updates: Disabled}
                // changes the stored Updates entry only if it is not already Disabled.
                foreach (var setting in state.NotificationSettingsState.NotificationSettings)
                {
                    if (newSettingsMap.TryGetValue(setting.Category, out var newSetting)
                        && setting.SettingState != newSetting.SettingState)
                    {
                        setting.SettingState = newSetting.SettingState;
                        _log.Info($"Changed UserNotificationSetting `{setting.Category}` to `{setting.SettingState}`");
                    }
                }

                _log.Info($"New NotificationSettingsState is {state.NotificationSettingsState}");
                return true;
            });
    }

    public Task ProcessAllStateChangesAsync()
    {
        // Lets tests wait until queued changes to the state have been processed.
        return _state.ForTests.WaitUntilIdleAsync();
    }

    private void InitializeNotificationSettings()
    {
        _state.Mutate(state =>
        {
            var modified = false;

            // Loaded or newly created state may have no settings object; creating one counts as a
            // change.
            if (state.NotificationSettingsState == null)
            {
                state.NotificationSettingsState = new UserNotificationSettingsState();
                modified = true;
            }

            // The |= keeps modified true if either step changed anything; returning false tells
            // Mutate nothing changed.
            modified |= AddMissingCategories(state.NotificationSettingsState);

            return modified;
        });
    }

    private bool AddMissingCategories(UserNotificationSettingsState state)
    {
        var changed = false;
        var existingNotificationSettings = state.NotificationSettings.Select(s => s.Category);
        // Except yields the default keys that are absent from the stored categories. For example,
        // if only Updates and Features are stored, then Announcements, GooglePlayGames and
        // Unspecified are added as Enabled.
        var missingNotificationSettings = _defaultNotificationSettings.Keys.Except(existingNotificationSettings);
        foreach (var category in missingNotificationSettings)
        {
            changed = true;
            state.NotificationSettings.Add(new UserNotificationSetting
            {
                Category = category,
                SettingState = _defaultNotificationSettings[category]
            });
        }

        return changed;
    }

    private async Task ObserveAccountChanges(CancellationToken ct)
    {
        // Each change yields the previous and current account counts, and a null accounts state
        // counts as zero.
        await foreach (var (previousCount, count) in
                       _accountsModule.AccountsState
                           .AllChangesOfAsync(state => state?.Accounts.Count ?? 0, ct))
        {
            // Acts only on the transition from some accounts to none, not when the count was
            // already zero.
            if (count == 0 && previousCount > 0)
            {
                _log.Info("Last account removed, resetting toast notification settings to defaults");

                _state.Mutate(state =>
                {
                    // Builds a defaults-only settings object and compares it with the current one,
                    // so no change is reported when the settings already equal the defaults.
                    var tempNotificationSettingsState = new UserNotificationSettingsState();
                    _ = AddMissingCategories(tempNotificationSettingsState);

                    if (!tempNotificationSettingsState.Equals(state.NotificationSettingsState))
                    {
                        state.NotificationSettingsState = tempNotificationSettingsState;
                        return true;
                    }

                    return false;
                });
            }
        }
    }
}
