using Google.Play.Games.Service.BattlestarEnvironment.API;
using Jab;

namespace Google.Hpe.Service
{
    /// <summary>
    /// Registration of the environment the service runs in, read from the registry once.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IBattlestarEnvironment), typeof(DefaultBattlestarEnvironmentImpl))]
    public interface IBattlestarEnvironmentServiceProvider
    {
    }
}
