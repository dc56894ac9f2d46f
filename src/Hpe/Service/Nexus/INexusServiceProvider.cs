using Jab;

namespace Google.Hpe.Service.Nexus
{
    /// <summary>
    /// Registration of the Nexus driver manager module, which the Nexus requirements and the ODM disk of the
    /// emulator ask whether the bundled driver can be used.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(INexusDriverManagerModule), typeof(NexusDriverManagerModule))]
    [Singleton(typeof(INexusRequirementsModule), typeof(NexusRequirementsModule))]
    [Singleton(typeof(INexusOdmModule), typeof(NexusOdmModule))]
    public interface INexusServiceProvider
    {
    }
}
