using Jab;

namespace Google.Play.Games.Service.StartupPathFlags
{
    /// <summary>Service provider module for <see cref="StartupPathFlagsModule"/>.</summary>
    [ServiceProviderModule]
    [Singleton(typeof(IStartupPathFlagsModule), typeof(StartupPathFlagsModule))]
    public interface IStartupPathFlagsServiceProvider
    {
    }
}
