namespace Google.Hpe.Scoping;

/// <summary>
/// Where a scope is in its life. A scope only moves forward: Pending, Activating, Active, Invalidated (it may be
/// invalidated from any stage).
/// </summary>
public enum LifeStage
{
    /// <summary>Created; waits for the scopes it depends on.</summary>
    Pending,

    /// <summary>Its dependencies are active; its activation work runs.</summary>
    Activating,

    /// <summary>Active until invalidated.</summary>
    Active,

    /// <summary>Invalidated; it never becomes active again.</summary>
    Invalidated,
}
