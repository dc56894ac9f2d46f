using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.DataStore;
using Google.Play.Games.Encryption;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Jab;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Registrations of the instances module (one instance per account and Android user, with its app and PC
    /// game libraries), started with the <see cref="Runnable"/> stage of the consumer's edition
    /// (<see cref="GooglePlayGames"/>): its storage factory, the factory of an instance's scope, the foreground
    /// instance monitor factory and the profile image paths.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IInstancesModule), typeof(InstancesModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IInstancesModule>))]
    [Singleton(typeof(IInstancesModuleStorage.IFactory), Factory = nameof(CreateInstancesModuleStorageFactory))]
    [Singleton(typeof(IInstanceScope.IFactory), typeof(InstanceScope.Factory))]
    [Singleton(typeof(ForegroundInstanceMonitor.Factory))]
    [Singleton(typeof(InstanceProfileUtils))]
    public interface IInstancesServiceProvider
    {
        /// <summary>
        /// The storage factory that keeps its encryption key in the local app data folder.
        /// </summary>
        public static IInstancesModuleStorage.IFactory CreateInstancesModuleStorageFactory(IDataStore dataStore,
            IBattlestarEnvironment battlestarEnvironment, IByteEncryptionManager? encryptionManager = null) =>
            new InstancesModuleStorage.Factory(dataStore, battlestarEnvironment, encryptionManager);
    }
}
