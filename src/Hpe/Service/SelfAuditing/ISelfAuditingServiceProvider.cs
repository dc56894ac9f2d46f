using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.SelfAuditing
{
    /// <summary>
    /// The self-audit module of the edition built: the developer edition's, which starts with the <see cref="Visible"/>
    /// stage, or the consumer edition's, which does nothing.
    /// </summary>
    [ServiceProviderModule]
    [Import(typeof(DevEdition))]
    [Import(typeof(ProdEdition))]
    public interface ISelfAuditingServiceProvider
    {
        /// <summary>The developer edition's self-audit, left out of the consumer edition's container.</summary>
        [ServiceProviderModule]
        [Singleton(typeof(IDeveloperSelfAuditModule), typeof(DeveloperSelfAuditModule))]
        [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, IDeveloperSelfAuditModule>))]
        public static class DevEdition
        {
        }

        /// <summary>The consumer edition's self-audit, left out of the developer edition's container.</summary>
        [ServiceProviderModule]
        [Singleton(typeof(IDeveloperSelfAuditModule), typeof(NoOpSelfAuditModule))]
        public static class ProdEdition
        {
        }
    }
}
