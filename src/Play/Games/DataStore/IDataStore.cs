using Google.Hpe.Client.V1;
using Google.Hpe.Shared.V1;
using Google.Protobuf;

namespace Google.Play.Games.DataStore;

/// <summary>
/// The program's local store of persisted state. Loads return what was saved last (or an empty
/// value when nothing was), including saves still being written. Saves are written in the order
/// they are made; <see cref="FlushAsync"/> waits until all of them are written.
/// </summary>
public interface IDataStore
{
    /// <summary>The stored message of type <typeparamref name="T"/>, or an empty one.</summary>
    T Load<T>() where T : IMessage<T>, new();

    /// <summary>Stores <paramref name="message"/> as the message of its type, replacing the one before.</summary>
    Task SaveAsync<T>(T message) where T : IMessage<T>;

    CredentialsRowData LoadCredentials();

    Task SaveCredentialsAsync(CredentialsRowData rowData);

    PersistedAccountsStateRowData LoadPersistedAccountsStateRowData();

    Task SavePersistedAccountsStateAsync(PersistedAccountsStateRowData rowData);

    PersistedAndroidUsersStateRowData LoadPersistedAndroidUsersStateRowData();

    Task SavePersistedAndroidUsersStateAsync(PersistedAndroidUsersStateRowData rowData);

    PersistedInstancesModuleStateRowData LoadPersistedInstancesModuleStateRowData();

    Task SavePersistedInstancesModuleStateAsync(PersistedInstancesModuleStateRowData rowData);

    Task<PersistedApplicationPropertiesRowData> LoadPersistedApplicationPropertiesRowDataAsync();

    Task SavePersistedApplicationPropertiesAsync(PersistedApplicationPropertiesRowData rowData);

    Task<BackgroundTraceUploadStateRowData> LoadBackgroundTraceUploadStateAsync();

    Task SaveBackgroundTraceUploadStateAsync(BackgroundTraceUploadStateRowData rowData);

    AppLibraryRowData LoadAppLibrary();

    Task ReplaceAppLibraryAsync(AppLibraryRowData rowData);

    /// <summary>When the program last ran, or null when that was never saved.</summary>
    DateTimeOffset? LoadLastRunTime();

    Task SaveLastRunTimeAsync(DateTimeOffset lastRunTime);

    /// <summary>
    /// The device of the Android system user as earlier versions kept it with the emulator state
    /// (its row is only read now); empty strings when there is none.
    /// </summary>
    AndroidDeviceInfo LoadEmulatorState();

    /// <summary>
    /// The user settings saved with <see cref="SaveAsync{T}"/>, or the defaults
    /// (<see cref="UserSettingsState.CreateDefault"/>) when none were saved, as on a fresh machine.
    /// </summary>
    UserSettingsState LoadUserSettingsState();

    /// <summary>Completes when every save made so far has been written.</summary>
    Task FlushAsync();
}
