using Google.Play.Games.Service.BattlestarEnvironment.API;
using Jab;

namespace Google.Play.Games.DataStore;

/// <summary>
/// Registers the program's one <see cref="IDataStore"/>, kept in the user's local app data folder.
/// </summary>
[ServiceProviderModule]
[Singleton(typeof(IDataStore), Factory = nameof(CreateDataStore))]
public interface IDataStoreServiceProvider
{
    public static IDataStore CreateDataStore(IBattlestarEnvironment battlestarEnvironment) =>
        new DataStore(battlestarEnvironment.LocalAppDataDir);
}
