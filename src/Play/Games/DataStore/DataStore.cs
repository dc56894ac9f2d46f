using System.IO;
using Google.Hpe.Client.V1;
using Google.Hpe.Shared.V1;
using Google.Protobuf;
using Microsoft.Data.Sqlite;

namespace Google.Play.Games.DataStore;

/// <summary>
/// The <see cref="IDataStore"/> of the program: a SQLite database in the program's data folder.
/// Each kind of row is a table holding one row; protobuf messages saved with
/// <see cref="SaveAsync{T}"/> share one table, keyed by message type. Saves are queued and written
/// one after another on the thread pool; loads wait for the queued saves first.
/// </summary>
public sealed class DataStore : IDataStore
{
    /// <summary>The file name of the database in the data folder.</summary>
    public const string DatabaseFileName = "datastore.db";

    private static readonly Table Credentials = new("Credentials", "EncryptedCredentials", "AuthVersion");
    private static readonly Table AccountsState = new("PersistedAccountsState", "EncryptedPersistedAccountsState");
    private static readonly Table AndroidUsersState = new("PersistedAndroidUsersState", "EncryptedPersistedAndroidUsersState");
    private static readonly Table InstancesModuleState = new("PersistedInstancesModuleState", "EncryptedPersistedInstancesModuleState");
    private static readonly Table ApplicationProperties = new("PersistedApplicationProperties", "EncryptedPersistedApplicationProperties");
    private static readonly Table BackgroundTraceUploadState = new("BackgroundTraceUploadState", "BackgroundTraceUploadState");
    private static readonly Table AppLibrary = new("AppLibrary", "AppLibraryState");
    private static readonly Table LastRunTime = new("LastRunTime", "UnixTimeMilliseconds");
    private static readonly Table EmulatorState = new("EmulatorState", "DeviceId", "BattlestarConsistencyToken");

    private readonly string _connectionString;
    private readonly object _queueLock = new();
    private Task _lastWrite = Task.CompletedTask;

    /// <param name="dataFolder">The program's data folder; it is created when missing.</param>
    public DataStore(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(dataFolder, DatabaseFileName),
        }.ToString();

        using var connection = Open();
        foreach (var table in new[]
                 {
                     Credentials, AccountsState, AndroidUsersState, InstancesModuleState, ApplicationProperties,
                     BackgroundTraceUploadState, AppLibrary, LastRunTime, EmulatorState,
                 })
        {
            Execute(connection, table.CreateSql);
        }

        Execute(connection, "CREATE TABLE IF NOT EXISTS Messages (Name TEXT PRIMARY KEY, Data BLOB NOT NULL)");
    }

    public T Load<T>() where T : IMessage<T>, new()
    {
        var message = new T();
        var data = ReadMessage(message.Descriptor.FullName);
        if (data is not null)
        {
            message.MergeFrom(data);
        }

        return message;
    }

    public Task SaveAsync<T>(T message) where T : IMessage<T>
    {
        var name = message.Descriptor.FullName;
        var data = message.ToByteArray();
        return Enqueue(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT OR REPLACE INTO Messages (Name, Data) VALUES ($name, $data)";
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$data", data);
            command.ExecuteNonQuery();
        });
    }

    public CredentialsRowData LoadCredentials()
    {
        var values = ReadRow(Credentials);
        return new CredentialsRowData
        {
            EncryptedCredentials = AsBytes(values?[0]),
            AuthVersion = values?[1] is long version ? (int)version : 0,
        };
    }

    public Task SaveCredentialsAsync(CredentialsRowData rowData) =>
        WriteRow(Credentials, rowData.EncryptedCredentials ?? Array.Empty<byte>(), rowData.AuthVersion);

    public PersistedAccountsStateRowData LoadPersistedAccountsStateRowData() =>
        new() { EncryptedPersistedAccountsState = AsBytes(ReadRow(AccountsState)?[0]) };

    public Task SavePersistedAccountsStateAsync(PersistedAccountsStateRowData rowData) =>
        WriteRow(AccountsState, rowData.EncryptedPersistedAccountsState ?? Array.Empty<byte>());

    public PersistedAndroidUsersStateRowData LoadPersistedAndroidUsersStateRowData() =>
        new() { EncryptedPersistedAndroidUsersState = AsBytes(ReadRow(AndroidUsersState)?[0]) };

    public Task SavePersistedAndroidUsersStateAsync(PersistedAndroidUsersStateRowData rowData) =>
        WriteRow(AndroidUsersState, rowData.EncryptedPersistedAndroidUsersState ?? Array.Empty<byte>());

    public PersistedInstancesModuleStateRowData LoadPersistedInstancesModuleStateRowData() =>
        new() { EncryptedPersistedInstancesModuleState = AsBytes(ReadRow(InstancesModuleState)?[0]) };

    public Task SavePersistedInstancesModuleStateAsync(PersistedInstancesModuleStateRowData rowData) =>
        WriteRow(InstancesModuleState, rowData.EncryptedPersistedInstancesModuleState ?? Array.Empty<byte>());

    public Task<PersistedApplicationPropertiesRowData> LoadPersistedApplicationPropertiesRowDataAsync() =>
        Task.Run(() => new PersistedApplicationPropertiesRowData
        {
            EncryptedPersistedApplicationProperties = AsBytes(ReadRow(ApplicationProperties)?[0]),
        });

    public Task SavePersistedApplicationPropertiesAsync(PersistedApplicationPropertiesRowData rowData) =>
        WriteRow(ApplicationProperties, rowData.EncryptedPersistedApplicationProperties ?? Array.Empty<byte>());

    public Task<BackgroundTraceUploadStateRowData> LoadBackgroundTraceUploadStateAsync() =>
        Task.Run(() => new BackgroundTraceUploadStateRowData
        {
            BackgroundTraceUploadState = AsBytes(ReadRow(BackgroundTraceUploadState)?[0]),
        });

    public Task SaveBackgroundTraceUploadStateAsync(BackgroundTraceUploadStateRowData rowData) =>
        WriteRow(BackgroundTraceUploadState, rowData.BackgroundTraceUploadState ?? Array.Empty<byte>());

    public AppLibraryRowData LoadAppLibrary() =>
        new() { AppLibraryState = AsBytes(ReadRow(AppLibrary)?[0]) };

    public Task ReplaceAppLibraryAsync(AppLibraryRowData rowData) =>
        WriteRow(AppLibrary, rowData.AppLibraryState ?? Array.Empty<byte>());

    public DateTimeOffset? LoadLastRunTime() =>
        ReadRow(LastRunTime)?[0] is long milliseconds ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds) : null;

    public Task SaveLastRunTimeAsync(DateTimeOffset lastRunTime) =>
        WriteRow(LastRunTime, lastRunTime.ToUnixTimeMilliseconds());

    public AndroidDeviceInfo LoadEmulatorState()
    {
        var values = ReadRow(EmulatorState);
        return new AndroidDeviceInfo
        {
            DeviceId = values?[0] as string ?? "",
            BattlestarConsistencyToken = values?[1] as string ?? "",
        };
    }

    public UserSettingsState LoadUserSettingsState() =>
        ReadMessage(UserSettingsState.Descriptor.FullName) is { } data
            ? UserSettingsState.Parser.ParseFrom(data)
            : UserSettingsState.CreateDefault();

    public async Task FlushAsync()
    {
        Task lastWrite;
        lock (_queueLock)
        {
            lastWrite = _lastWrite;
        }

        try
        {
            await lastWrite.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failed save was reported to its own caller; flushing only waits.
        }
    }

    /// <summary>The saved message of the type named <paramref name="name"/>, or null when none was saved.</summary>
    private byte[]? ReadMessage(string name) => Read(connection =>
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Data FROM Messages WHERE Name = $name";
        command.Parameters.AddWithValue("$name", name);
        return command.ExecuteScalar() as byte[];
    });

    private object?[]? ReadRow(Table table) => Read(connection =>
    {
        using var command = connection.CreateCommand();
        command.CommandText = table.SelectSql;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var values = new object?[table.Columns.Length];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        }

        return values;
    });

    private Task WriteRow(Table table, params object[] values) => Enqueue(connection =>
    {
        using var command = connection.CreateCommand();
        command.CommandText = table.ReplaceSql;
        for (var i = 0; i < values.Length; i++)
        {
            command.Parameters.AddWithValue($"$p{i}", values[i]);
        }

        command.ExecuteNonQuery();
    });

    private TResult Read<TResult>(Func<SqliteConnection, TResult> read)
    {
        Task lastWrite;
        lock (_queueLock)
        {
            lastWrite = _lastWrite;
        }

        // Reads see every save queued before them.
        ((IAsyncResult)lastWrite).AsyncWaitHandle.WaitOne();
        using var connection = Open();
        return read(connection);
    }

    private Task Enqueue(Action<SqliteConnection> write)
    {
        lock (_queueLock)
        {
            _lastWrite = _lastWrite.ContinueWith(_ =>
                {
                    using var connection = Open();
                    write(connection);
                }, CancellationToken.None, TaskContinuationOptions.None, System.Threading.Tasks.TaskScheduler.Default);
            return _lastWrite;
        }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static byte[] AsBytes(object? value) => value as byte[] ?? Array.Empty<byte>();

    /// <summary>A table that holds one row (Id 0) with the given columns.</summary>
    private sealed class Table
    {
        public Table(string name, params string[] columns)
        {
            Columns = columns;
            CreateSql = $"CREATE TABLE IF NOT EXISTS {name} (Id INTEGER PRIMARY KEY CHECK (Id = 0), " +
                        string.Join(", ", columns) + ")";
            SelectSql = $"SELECT {string.Join(", ", columns)} FROM {name} WHERE Id = 0";
            ReplaceSql = $"INSERT OR REPLACE INTO {name} (Id, {string.Join(", ", columns)}) VALUES (0, " +
                         string.Join(", ", columns.Select((_, i) => $"$p{i}")) + ")";
        }

        public string[] Columns { get; }

        public string CreateSql { get; }

        public string SelectSql { get; }

        public string ReplaceSql { get; }
    }
}
