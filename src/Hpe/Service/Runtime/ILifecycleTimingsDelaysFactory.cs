using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Runtime;

/// <summary>
/// Defines a factory for producing instances of <see cref="ILifecycleTimingsDelays"/>.
/// </summary>
public interface ILifecycleTimingsDelaysFactory
{
    /// <summary>
    /// Creates an ILifecycleTimingsDelays instance.
    /// </summary>
    /// <param name="flags">Phenotype flag provider.</param>
    /// <returns>An object supporting <see cref="ILifecycleTimingsDelays"/>.</returns>
    ILifecycleTimingsDelays Create(IPhenotypeFlagsController flags);
}
