using System.ComponentModel;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Launch;

/// <summary>Eager service that starts on its own, regardless of whether anything else resolved it.</summary>
/// <typeparam name="TProgramStageScope">The scope the service is started during.</typeparam>
/// <typeparam name="TSelfStartingService">The type of service.</typeparam>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class SelfStartingEagerService<TProgramStageScope,
    TSelfStartingService> : IEagerService<TProgramStageScope> where TSelfStartingService : class
{
    /// <summary>Constructor.</summary>
    /// <param name="selfStartingService"><typeparamref name="TSelfStartingService"/> to use as the service.</param>
    public SelfStartingEagerService(TSelfStartingService selfStartingService)
    {
        // Only a null check; the instance is not kept, so Start has nothing to do. Resolving this
        // type is what forces the service to be constructed for the scope.
        Require.NotNull(selfStartingService);
    }

    /// <inheritdoc cref="IEagerService{TProgramStageScope}.Start"/>
    public void Start()
    {
    }
}
