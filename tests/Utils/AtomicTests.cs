using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public class AtomicTests
{
    private AtomicBoolean _flag;
    private AtomicInteger _counter;

    [Fact]
    public void AtomicBoolean_CompareAndSetSucceedsOnlyFromTheExpectedValue()
    {
        Assert.False(_flag.Value);

        Assert.True(_flag.CompareAndSet(false, true));
        Assert.False(_flag.CompareAndSet(false, true));
        Assert.True(_flag.Value);

        Assert.True(_flag.GetAndSet(false));
        Assert.False(_flag.GetAndSet(false));
    }

    [Fact]
    public void AtomicBoolean_OnlyOneOfManyRacingCompareAndSetsWins()
    {
        var holder = new FlagHolder();

        int winners = Enumerable.Range(0, 64)
            .AsParallel()
            .Count(_ => holder.Flag.CompareAndSet(false, true));

        Assert.Equal(1, winners);
    }

    [Fact]
    public void AtomicInteger_UpdatesReturnNewOrPreviousValueAsNamed()
    {
        _counter = new AtomicInteger { Value = 5 };

        Assert.Equal(6, _counter.IncrementAndGet());
        Assert.Equal(6, _counter.GetAndIncrement());
        Assert.Equal(6, _counter.DecrementAndGet());
        Assert.Equal(6, _counter.GetAndSet(1));
        Assert.False(_counter.CompareAndSet(6, 2));
        Assert.True(_counter.CompareAndSet(1, 2));
        Assert.Equal(2, _counter.Value);
    }

    [Fact]
    public void AtomicInteger_ConcurrentIncrementsAreNotLost()
    {
        var holder = new CounterHolder();

        Parallel.For(0, 10_000, _ => holder.Counter.IncrementAndGet());

        Assert.Equal(10_000, holder.Counter.Value);
    }

    [Fact]
    public void AtomicReference_ComparesByReference()
    {
        var reference = new AtomicReference<string>();
        string first = new string('a', 3);
        string equalButDistinct = new string('a', 3);

        Assert.True(reference.CompareAndSet(null, first));
        Assert.False(reference.CompareAndSet(equalButDistinct, "other"));
        Assert.Same(first, reference.GetAndSet(null));
        Assert.Null(reference.Value);
    }

    private sealed class FlagHolder
    {
        public AtomicBoolean Flag;
    }

    private sealed class CounterHolder
    {
        public AtomicInteger Counter;
    }
}
