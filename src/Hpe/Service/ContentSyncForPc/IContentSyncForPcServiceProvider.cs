using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.ContentSyncForPc
{
    /// <summary>
    /// Registration of the content sync for PC module, started with the <see cref="Runnable"/> stage, as nothing
    /// else asks for it.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IContentSyncForPcModule), typeof(ContentSyncForPcModule))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IContentSyncForPcModule>))]
    public interface IContentSyncForPcServiceProvider
    {
    }
}
