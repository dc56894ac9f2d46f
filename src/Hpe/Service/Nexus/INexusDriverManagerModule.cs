using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Defines the interface for the NexusDriverManager module.
/// </summary>
public interface INexusDriverManagerModule
{
    /// <summary>
    /// Gets the NexusDriverManager interface in the relevant scope.
    /// </summary>
    Scoped<INexusDriverManager> NexusDriverManager { get; }
}
