namespace Google.Play.Games.DIUtils
{
    using Jab;

    /// <summary>
    /// Registers <see cref="IResolvable{T}"/> as an open generic resolving from the root provider.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IResolvable<>), implementationType: typeof(Resolvable<>))]
    public interface IDIUtilsServiceProvider
    {
    }
}
