using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public class LockTests
{
    [Fact]
    public void On_ExcludesOtherThreadsUntilDisposed()
    {
        var syncRoot = new object();
        int counter = 0;

        Parallel.For(0, 2_000, _ =>
        {
            using (Lock.On(syncRoot))
            {
                // A non-atomic read-modify-write: lost updates show a missing exclusion.
                int read = counter;
                Thread.SpinWait(10);
                counter = read + 1;
            }
        });

        Assert.Equal(2_000, counter);
    }

    [Fact]
    public void On_IsReentrantAndReleasedByDispose()
    {
        var syncRoot = new object();

        using (Lock.On(syncRoot))
        {
            using (Lock.On(syncRoot))
            {
                Assert.True(Monitor.IsEntered(syncRoot));
            }

            Assert.True(Monitor.IsEntered(syncRoot));
            Assert.False(TryEnterOnOtherThread(syncRoot));
        }

        Assert.False(Monitor.IsEntered(syncRoot));
        Assert.True(TryEnterOnOtherThread(syncRoot));
    }

    private static bool TryEnterOnOtherThread(object syncRoot)
    {
        bool entered = false;
        var thread = new Thread(() =>
        {
            entered = Monitor.TryEnter(syncRoot);
            if (entered)
            {
                Monitor.Exit(syncRoot);
            }
        });
        thread.Start();
        thread.Join();
        return entered;
    }
}
