using Google.Hpe.Scoping;
using Xunit;

namespace Google.Hpe.Scoping.Tests;

public class HostingFromValuesTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task HostingFromTwoValues_HandsOnTheHostedObjectInTheirPlace()
    {
        var root = TestScope.CreateActive();
        var first = root.CreateScopedEntitySource<string>();
        var second = root.CreateScopedEntitySource<int>();
        string? seenInStep = null;

        // As the background trace modules build their controllers: the factory gets both values, and
        // the steps and the provider after it get the hosted object.
        var provided = root.WhenActive(first, second)
            .Hosting((text, number) => $"{text}:{number}")
            .After((hosted, _) =>
            {
                seenInStep = hosted;
                return Task.CompletedTask;
            })
            .BlockingProvide<string>(hosted => hosted + "!");

        first.TryProvide("flags");
        second.TryProvide(7);

        Assert.Equal("flags:7!", await root.WhenActive(provided).BlockingReturn(value => value).WaitAsync(_timeout));
        Assert.Equal("flags:7", seenInStep);
    }
}
