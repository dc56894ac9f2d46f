using Microsoft.Extensions.DependencyInjection;

namespace Google.Play.Games.DIUtils;

/// <summary>
/// Resolves <typeparamref name="T"/> from the root service provider on each
/// <see cref="Resolve"/>; the provider's lifetimes apply (a singleton is created once). Register
/// with <c>services.AddSingleton(typeof(IResolvable&lt;&gt;), typeof(Resolvable&lt;&gt;))</c>.
/// </summary>
public sealed class Resolvable<T> : IResolvable<T>
    where T : notnull
{
    private readonly IServiceProvider _serviceProvider;

    public Resolvable(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    public T Resolve() => _serviceProvider.GetRequiredService<T>();
}
