using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Util;
using Jab;

namespace Google.Hpe.Service
{
    /// <summary>
    /// Registrations of the program-wide services that stand at the top of the service's folder.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ICultureProvider), typeof(CultureProvider))]
    [Singleton(typeof(IBssConfigurationProvider), Factory = nameof(CreateBssConfigurationProvider))]
    public interface IServiceServiceProvider
    {
        /// <summary>
        /// The developer edition's configuration in the developer emulator's build, the consumer edition's otherwise.
        /// </summary>
        public static IBssConfigurationProvider CreateBssConfigurationProvider(
            IBattlestarEnvironment battlestarEnvironment) =>
            BuildTimeConstants.IsDevEmulator
                ? new BssDevConfigurationProvider(battlestarEnvironment)
                : new BssProdConfigurationProvider(battlestarEnvironment);
    }
}
