using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.InGamePurchase
{
    /// <summary>
    /// Registration of the in-game purchase module, which nothing asks for: it starts with the <see cref="Visible"/>
    /// stage.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(InGamePurchaseModule))]
    [Transient(typeof(IEagerService<Visible>), typeof(SelfStartingEagerService<Visible, InGamePurchaseModule>))]
    public interface IInGamePurchaseServiceProvider
    {
    }
}
