namespace Google.Hpe.Scoping;

/// <summary>
/// Names the program stage (or variant) scope whose life a class's instances follow.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = false)]
public sealed class ScopeAttribute : Attribute
{
    /// <summary>Creates the attribute.</summary>
    public ScopeAttribute(Type scope)
    {
        Scope = scope;
    }

    /// <summary>The stage scope type.</summary>
    public Type Scope { get; }
}
