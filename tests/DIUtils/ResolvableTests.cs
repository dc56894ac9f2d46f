using Google.Play.Games.DIUtils;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.DIUtils;

public sealed class ResolvableTests
{
    [Fact]
    public void OpenGenericResolvesLazilyFromTheRootProvider()
    {
        var created = 0;
        var services = new ServiceCollection();
        services.AddSingleton(typeof(IResolvable<>), typeof(Resolvable<>));
        services.AddSingleton(_ => new Service(++created));
        using var provider = services.BuildServiceProvider();

        var resolvable = provider.GetRequiredService<IResolvable<Service>>();
        Assert.Equal(0, created);
        Assert.Same(resolvable.Resolve(), resolvable.Resolve());
        Assert.Equal(1, created);

        // Covariance: a resolvable of a derived type serves as one of its base.
        IResolvable<object> asObject = resolvable;
        Assert.Same(resolvable.Resolve(), asObject.Resolve());
    }

    [Fact]
    public void TryResolveIsFalseWhenTheProviderCannotProvide()
    {
        var services = new ServiceCollection();
        services.AddSingleton(typeof(IResolvable<>), typeof(Resolvable<>));
        services.AddSingleton(_ => new Service(1));
        var provider = services.BuildServiceProvider();

        Assert.True(Modules.TryResolve(provider.GetRequiredService<IResolvable<Service>>(), out var service));
        Assert.Equal(1, service.Number);
        Assert.False(Modules.TryResolve(provider.GetRequiredService<IResolvable<string>>(), out _));

        var resolvable = provider.GetRequiredService<IResolvable<Service>>();
        provider.Dispose();
        Assert.False(Modules.TryResolve(resolvable, out _));
    }

    private sealed record Service(int Number);
}
