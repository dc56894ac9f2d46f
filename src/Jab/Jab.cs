using static System.Linq.Enumerable;
using System;
using System.CodeDom.Compiler;

namespace Jab {
[AttributeUsage (AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
[GeneratedCode("Jab", null)]
internal class ServiceProviderAttribute : Attribute
{
  public Type [] RootServices { get; set; }
}

[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
[GeneratedCode("Jab", null)]
internal class ServiceProviderModuleAttribute : Attribute {}

[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
[GeneratedCode("Jab", null)]
internal class ImportAttribute : Attribute
{
  public Type ModuleType { get; }
  
  public ImportAttribute(Type moduleType) => ModuleType = moduleType;
}

[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
[GeneratedCode("Jab", null)]
internal class SingletonAttribute : Attribute
{
  public Type ServiceType { get; }
  public string? Name { get; set; }
  public Type? ImplementationType { get; }
  public string? Instance { get; set; }
  public string? Factory { get; set; }
  
  public SingletonAttribute(Type serviceType) => ServiceType = serviceType;
  public SingletonAttribute(Type serviceType, Type implementationType)
  {
    ServiceType = serviceType;
    ImplementationType = implementationType;
  }
}

[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
[GeneratedCode("Jab", null)]
internal class TransientAttribute : Attribute
{
  public Type ServiceType { get; }
  public string? Name { get; set; }
  public Type? ImplementationType { get; }
  public string? Factory { get; set; }
  
  public TransientAttribute(Type serviceType) => ServiceType = serviceType;
  public TransientAttribute(Type serviceType, Type implementationType)
  {
    ServiceType = serviceType;
    ImplementationType = implementationType;
  }
}

[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
[GeneratedCode("Jab", null)]
internal class ScopedAttribute : Attribute
{
  public Type ServiceType { get; }
  public string? Name { get; set; }
  public Type? ImplementationType { get; }
  public string? Factory { get; set; }
  
  public ScopedAttribute(Type serviceType) => ServiceType = serviceType;
  public ScopedAttribute(Type serviceType, Type implementationType)
  {
    ServiceType = serviceType;
    ImplementationType = implementationType;
  }
}

[GeneratedCode("Jab", null)]
internal static class JabHelpers
{
  public static InvalidOperationException CreateServiceNotFoundException<T>(string? name = null) => CreateServiceNotFoundException(typeof(T), name);
  
  public static InvalidOperationException CreateServiceNotFoundException(Type type, string? name = null) => new InvalidOperationException(name is not null ? $"Service with type {type} and name {name} not registered" : $"Service with type {type} not registered");
}

}
