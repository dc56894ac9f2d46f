// Stand-in for the Jab source generator (the compile-time container generator that src/Jab/Jab.cs's attributes
// are written for), which no package registry here serves. At run time it reads the [ServiceProviderModule],
// [Import], [Singleton] and [Transient] attributes of a module type into a Microsoft.Extensions.DependencyInjection
// IServiceCollection, and keeps each registration's direct dependencies.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Jab
{
    /// <summary>
    /// Reads Jab module attributes into an <see cref="IServiceCollection"/>.
    /// </summary>
    internal sealed class JabModuleReader
    {
        private readonly IServiceCollection _services;
        private readonly HashSet<Type> _read;
        private readonly Dictionary<Type, Type[]> _dependencies = new();

        /// <param name="services">Where the registrations go.</param>
        /// <param name="leftOut">Modules not to read, wherever they are imported.</param>
        public JabModuleReader(IServiceCollection services, IEnumerable<Type>? leftOut = null)
        {
            _services = services;
            _read = new HashSet<Type>(leftOut ?? Array.Empty<Type>());
        }

        /// <summary>
        /// Registers the services of <paramref name="moduleType"/> and, first, of the modules it imports; a module
        /// imported twice is read once, and a left-out one never.
        /// </summary>
        public JabModuleReader Read(Type moduleType)
        {
            if (!_read.Add(moduleType))
            {
                return this;
            }
            foreach (var import in moduleType.GetCustomAttributes<ImportAttribute>(inherit: false))
            {
                Read(import.ModuleType);
            }
            foreach (var singleton in moduleType.GetCustomAttributes<SingletonAttribute>(inherit: false))
            {
                Register(moduleType, ServiceLifetime.Singleton, singleton.ServiceType, singleton.ImplementationType,
                    singleton.Factory);
            }
            foreach (var transient in moduleType.GetCustomAttributes<TransientAttribute>(inherit: false))
            {
                Register(moduleType, ServiceLifetime.Transient, transient.ServiceType, transient.ImplementationType,
                    transient.Factory);
            }
            return this;
        }

        /// <summary>
        /// The service types that the last registration of <paramref name="serviceType"/> takes: its factory
        /// method's parameters, or those of its implementation's widest constructor (public ones first).
        /// </summary>
        public IEnumerable<Type> GetDirectDependencies(Type serviceType) =>
            _dependencies.TryGetValue(serviceType, out var dependencies) ? dependencies : Array.Empty<Type>();

        private void Register(Type moduleType, ServiceLifetime lifetime, Type serviceType, Type? implementationType,
            string? factory)
        {
            if (factory != null)
            {
                var method = moduleType.GetMethod(factory,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new InvalidOperationException($"{moduleType} has no static factory {factory}");
                var parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
                _dependencies[serviceType] = parameters;
                _services.Add(new ServiceDescriptor(serviceType,
                    provider => method.Invoke(null, BindingFlags.DoNotWrapExceptions, null,
                        method.GetParameters().Select(p => Resolve(provider, p)).ToArray(), null)!,
                    lifetime));
                return;
            }
            implementationType ??= serviceType;
            if (implementationType.IsGenericTypeDefinition)
            {
                _services.Add(new ServiceDescriptor(serviceType, implementationType, lifetime));
                return;
            }
            var constructors = implementationType.GetConstructors();
            if (constructors.Length == 0)
            {
                constructors = implementationType.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic);
            }
            var constructor = constructors.OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? throw new InvalidOperationException($"{implementationType} has no constructor");
            var arguments = constructor.GetParameters();
            _dependencies[serviceType] = arguments.Select(p => p.ParameterType).ToArray();
            _services.Add(new ServiceDescriptor(serviceType,
                provider => constructor.Invoke(BindingFlags.DoNotWrapExceptions, null,
                    arguments.Select(p => Resolve(provider, p)).ToArray(), null), lifetime));
        }

        private static object? Resolve(IServiceProvider provider, ParameterInfo parameter) =>
            parameter.HasDefaultValue
                ? provider.GetService(parameter.ParameterType) ?? parameter.DefaultValue
                : provider.GetRequiredService(parameter.ParameterType);
    }
}
