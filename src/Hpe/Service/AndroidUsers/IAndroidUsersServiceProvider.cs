using Google.Hpe.Utils.Timing;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Jab;

namespace Google.Hpe.Service.AndroidUsers
{
    /// <summary>
    /// Registrations of the Android users module (the guest's users, one per signed-in account, and their stored
    /// state): its storage factory, the factories of a user's scope and its ready scope, and the state holder.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IAndroidUsersModule), typeof(AndroidUsersModule))]
    [Singleton(typeof(IAndroidUsersStorageFactory), typeof(AndroidUsersStorage.Factory))]
    [Singleton(typeof(AndroidUserScope.Factory))]
    [Singleton(typeof(AndroidUserReadyScope.Factory), Factory = nameof(CreateAndroidUserReadyScopeFactory))]
    [Singleton(typeof(AndroidUsersStateHolder))]
    public interface IAndroidUsersServiceProvider
    {
        /// <summary>
        /// The ready scope factory with the configured device id timeout (and the account info one it sets).
        /// </summary>
        public static AndroidUserReadyScope.Factory CreateAndroidUserReadyScopeFactory(IEmulatorModule emulatorModule,
            IDelayerLite delayerLite, IBssConfigurationProvider configurationProvider) =>
            new(emulatorModule, delayerLite, configurationProvider);
    }
}
