namespace Google.Hpe.Scoping;

/// <summary>
/// Lists the types a class depends on, so that a dependency order can be worked out (for example, to start or
/// stop modules after those they use).
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SortedTypeDependencyAttribute : Attribute
{
    /// <summary>Creates the attribute.</summary>
    public SortedTypeDependencyAttribute(params Type[] dependencies)
    {
        Dependencies = dependencies;
    }

    /// <summary>The types depended on.</summary>
    public IReadOnlyList<Type> Dependencies { get; }
}
