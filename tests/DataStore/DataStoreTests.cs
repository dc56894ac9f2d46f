using Google.Play.Games.DataStore;
using Google.Protobuf.WellKnownTypes;
using Xunit;
using Store = Google.Play.Games.DataStore.DataStore;

namespace Google.Hpe.Service.Tests.DataStoreTests;

public sealed class DataStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "datastore-tests-" + Guid.NewGuid());

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task ALaterSaveReplacesTheRowAndEmptyingItDeletesTheData()
    {
        var store = new Store(_folder);
        await store.SavePersistedAndroidUsersStateAsync(new() { EncryptedPersistedAndroidUsersState = new byte[] { 1 } });
        await store.SavePersistedAndroidUsersStateAsync(new() { EncryptedPersistedAndroidUsersState = new byte[] { 2 } });
        Assert.Equal(new byte[] { 2 }, store.LoadPersistedAndroidUsersStateRowData().EncryptedPersistedAndroidUsersState);

        await store.SavePersistedAndroidUsersStateAsync(new() { EncryptedPersistedAndroidUsersState = Array.Empty<byte>() });
        await store.SaveAsync(new Duration());

        var reopened = new Store(_folder);
        Assert.Empty(reopened.LoadPersistedAndroidUsersStateRowData().EncryptedPersistedAndroidUsersState);
        Assert.Equal(new Duration(), reopened.Load<Duration>());
    }

    [Fact]
    public async Task SavesNotAwaitedAreWrittenInOrderByFlush()
    {
        var store = new Store(_folder);
        for (var i = 1; i <= 20; i++)
        {
            _ = store.SaveAsync(new Duration { Seconds = i });
        }

        // Loads see queued saves too.
        Assert.Equal(20, store.Load<Duration>().Seconds);
        _ = store.SaveBackgroundTraceUploadStateAsync(new() { BackgroundTraceUploadState = new byte[] { 9 } });
        await store.FlushAsync();

        var reopened = new Store(_folder);
        Assert.Equal(20, reopened.Load<Duration>().Seconds);
        Assert.Equal(new byte[] { 9 }, (await reopened.LoadBackgroundTraceUploadStateAsync()).BackgroundTraceUploadState);
    }

    [Fact]
    public async Task LegacyEmulatorStateRowAndUserSettingsAreLoaded()
    {
        var store = new Store(_folder);
        Assert.Equal(new Google.Hpe.Client.V1.AndroidDeviceInfo(), store.LoadEmulatorState());
        Assert.Equal(Google.Hpe.Shared.V1.UserSettingsState.CreateDefault(), store.LoadUserSettingsState());

        // An earlier version wrote the emulator state row; this one only reads it.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(_folder, Store.DatabaseFileName)}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO EmulatorState (Id, DeviceId, BattlestarConsistencyToken) VALUES (0, '42', 'token')";
            command.ExecuteNonQuery();
        }

        await store.SaveAsync(new Google.Hpe.Shared.V1.UserSettingsState { BattlestarAutoUpdateEnabled = true });

        var reopened = new Store(_folder);
        var device = reopened.LoadEmulatorState();
        Assert.Equal("42", device.DeviceId);
        Assert.Equal("token", device.BattlestarConsistencyToken);
        Assert.True(reopened.LoadUserSettingsState().BattlestarAutoUpdateEnabled);
    }
}
