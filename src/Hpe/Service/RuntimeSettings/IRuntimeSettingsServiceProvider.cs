using Jab;

namespace Google.Hpe.Service.RuntimeSettings
{
    /// <summary>
    /// Registration of the runtime settings module: one instance holds the runtime settings, kept in the data store,
    /// for everyone who reads or changes them.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IRuntimeSettingsModule), typeof(RuntimeSettingsModule))]
    public interface IRuntimeSettingsServiceProvider
    {
    }
}
