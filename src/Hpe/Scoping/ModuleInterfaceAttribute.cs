namespace Google.Hpe.Scoping;

/// <summary>
/// Marks an interface through which a module is reached.
/// </summary>
[AttributeUsage(AttributeTargets.Interface, Inherited = false)]
public sealed class ModuleInterfaceAttribute : Attribute
{
}
